// Stand-in for the ATAS platform SDK (the host program that loads indicators). It is not the real
// SDK: it holds only the types and members this plug-in calls, plus the public calls a chart host
// makes to drive an indicator (initialize, calculate, finish-recalculate, new trade, new or changed
// order, render, mouse, dispose).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using ATAS.DataFeedsCore;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using OFT.Rendering.Tools;

namespace ATAS.Indicators
{
    public enum DrawingLayouts { Historical, LatestBar, Final, HiResNth }
    public enum VisualMode { Line, Hide }

    public interface IDataSeries { bool IsHidden { get; set; } }

    public class ValueDataSeries : IDataSeries
    {
        public bool IsHidden { get; set; }
        public VisualMode VisualType { get; set; }
        public bool ShowZeroValue { get; set; } = true;
        public bool ShowCurrentValue { get; set; } = true;
        public bool ScaleIt { get; set; } = true;
    }

    public interface ITradingManager
    {
        Portfolio Portfolio { get; }
        Security Security { get; }
        IEnumerable<MyTrade> MyTrades { get; }
        IEnumerable<Order> Orders { get; }
        bool IsStopLossOrder(Order order);
        bool IsTakeProfitOrder(Order order);
    }

    /// <summary>The chart's trading manager as a host fills it: the selected account and instrument, fills and orders.</summary>
    public class TradingManager : ITradingManager
    {
        public Portfolio Portfolio { get; set; }
        public Security Security { get; set; }
        public List<MyTrade> Trades { get; } = new List<MyTrade>();
        public List<Order> OrderList { get; } = new List<Order>();
        public IEnumerable<MyTrade> MyTrades { get { lock (Trades) return Trades.ToArray(); } }
        public IEnumerable<Order> Orders { get { lock (OrderList) return OrderList.ToArray(); } }
        /// <summary>
        /// Both checks give a fixed false in this stub, so no order is ever taken as a stop-loss or
        /// take-profit order, unlike ATAS, which can answer true for orders it recognizes as either
        /// kind.
        /// </summary>
        public bool IsStopLossOrder(Order order) => false;
        public bool IsTakeProfitOrder(Order order) => false;
    }

    public class TradingStatisticsProvider
    {
        public object Replay { get; set; }
        public object RawStatistics { get; set; }
        public object FilteredStatistics { get; set; }
    }

    public class ColorsStore
    {
        public Color BaseBackgroundColor { get; set; }
        public Color AxisTextColor { get; set; }
    }

    public class ChartInfo
    {
        public RenderFont PriceAxisFont { get; set; }
        public ColorsStore ColorsStore { get; set; }
        public int StatusLineHorizontalOffset { get; set; }
    }

    public class ChartContainer { public Rectangle Region { get; set; } }
    public class MouseLocationInfo { public bool IsMouseLeave { get; set; } }
    public interface IPropertiesEditor { void Refresh(); }

    public abstract class Indicator : INotifyPropertyChanged
    {
        protected Indicator(bool useCandles) { DataSeries.Add(new ValueDataSeries()); }

        public string Name { get; set; }
        public string Panel { get; set; }
        public bool DenyToChangePanel { get; set; }
        public bool DrawAbovePrice { get; set; }
        public bool ShowDescription { get; set; } = true;
        public bool EnableCustomDrawing { get; set; }
        public bool Visible { get; set; } = true;
        public bool Locked { get; set; }
        public List<IDataSeries> DataSeries { get; } = new List<IDataSeries>();
        public DrawingLayouts SubscribedLayouts { get; private set; }
        public ChartInfo ChartInfo { get; set; }
        public ChartContainer Container { get; set; }
        public MouseLocationInfo MouseLocationInfo { get; set; } = new MouseLocationInfo();
        public ITradingManager TradingManager { get; set; }
        public TradingStatisticsProvider TradingStatisticsProvider { get; set; }
        public IPropertiesEditor PropertiesEditor { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) { SubscribedLayouts = layouts; }
        /// <summary>
        /// RedrawChart does nothing in this stub, while ATAS asks the chart to repaint; here output
        /// appears only when a host calls Render itself.
        /// </summary>
        protected void RedrawChart() { }
        protected void RaisePropertyChanged(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        /// <summary>
        /// The action runs at once on the calling thread in this stub, while ATAS hands it to the
        /// chart's GUI thread, so code that relies on that switch gets none here.
        /// </summary>
        protected void DoActionInGuiThread(Action action) { action(); }

        protected virtual void OnInitialize() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnFinishRecalculate() { }
        protected virtual void OnDispose() { }
        protected virtual void OnNewMyTrade(MyTrade trade) { }
        protected virtual void OnNewOrder(Order order) { }
        protected virtual void OnOrderChanged(Order order) { }
        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
        public virtual OFT.Rendering.StdCursor GetCursor(RenderControlMouseEventArgs e) => OFT.Rendering.StdCursor.Default;
        public virtual bool ProcessMouseDown(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseMove(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseUp(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseClick(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseDoubleClick(RenderControlMouseEventArgs e) => false;

        // The host's side: what a chart calls to drive the indicator.
        public void Initialize() { OnInitialize(); }
        public void Calculate(int bar, decimal value) { OnCalculate(bar, value); }
        public void FinishRecalculate() { OnFinishRecalculate(); }
        public void NewMyTrade(MyTrade trade) { OnNewMyTrade(trade); }
        public void NewOrder(Order order) { OnNewOrder(order); }
        public void OrderChanged(Order order) { OnOrderChanged(order); }
        public void Render(RenderContext context) { OnRender(context, SubscribedLayouts); }

        /// <summary>Removes the indicator; like the platform, an exception from its dispose is logged and survived.</summary>
        public void Dispose()
        {
            try { OnDispose(); }
            catch (Exception error) { Utils.Common.Logging.LoggerHelper.LogInfo(this, "Indicator dispose failed: " + error.GetType().Name); }
        }
    }
}

namespace ATAS.DataFeedsCore
{
    public enum OrderDirections { Buy, Sell }
    public enum OrderTypes { Market, Limit, Stop, StopLimit }
    public enum OrderStates { None, Active, Done, Failed }
    public enum SecType { Unknown, Stock, Futures, FuturesContinuous, Option, Forex, Crypto, Cryptocurrency }
    public enum Currencies { USD, EUR, GBP, JPY, USDT, USDC, BTC }

    public class Portfolio
    {
        public string AccountID { get; set; }
        public bool IsRealAccount { get; set; }
        public Currencies? Currency { get; set; }
    }

    public class Security
    {
        public string SecurityId { get; set; }
        public string Code { get; set; }
        public SecType Type { get; set; }
        public DateTime? Expiration { get; set; }
        public string QuoteCurrency { get; set; }
        public string BaseCurrency { get; set; }
        public bool IsInverseFutures { get; set; }
    }

    public class Order
    {
        public string Id { get; set; }
        public string AccountID { get; set; }
        public Portfolio Portfolio { get; set; }
        public string SecurityId { get; set; }
        public Security Security { get; set; }
        public string OCOGroup { get; set; }
        public OrderDirections Direction { get; set; }
        public OrderTypes Type { get; set; }
        public OrderStates State { get; set; }
        public bool Canceled { get; set; }
        public decimal QuantityToFill { get; set; }
        public decimal Unfilled { get; set; }
        public decimal TriggerPrice { get; set; }
        public decimal Price { get; set; }
        public string Comment { get; set; }
    }

    public class MyTrade
    {
        public string Id { get; set; }
        public string AccountID { get; set; }
        public Portfolio Portfolio { get; set; }
        public string SecurityId { get; set; }
        public Security Security { get; set; }
        public string OrderId { get; set; }
        public Order Order { get; set; }
        public OrderDirections OrderDirection { get; set; }
        public DateTime Time { get; set; }
        public decimal Volume { get; set; }
        public decimal Price { get; set; }
        public decimal? Commission { get; set; }
        public string CommissionCurrency { get; set; }
    }
}

namespace OFT.Rendering
{
    public enum StdCursor { Default, Hand, Arrow }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string fontFamily, float size) { FontFamily = fontFamily; Size = size; }
        public string FontFamily { get; }
        public float Size { get; }
    }

    public class RenderPen
    {
        public RenderPen(Color color, float width) { Color = color; Width = width; }
        public Color Color { get; }
        public float Width { get; }
    }

    public class RenderStringFormat
    {
        public StringAlignment Alignment { get; set; }
        public StringAlignment LineAlignment { get; set; }
        public StringFormatFlags FormatFlags { get; set; }
        public StringTrimming Trimming { get; set; }
    }
}

namespace OFT.Rendering.Control
{
    public enum RenderControlMouseButtons { None, Left, Right, Middle }

    public class RenderControlMouseEventArgs
    {
        public RenderControlMouseEventArgs(int x, int y, RenderControlMouseButtons button) { X = x; Y = y; Button = button; }
        public int X { get; }
        public int Y { get; }
        public Point Location => new Point(X, Y);
        public RenderControlMouseButtons Button { get; }
    }
}

namespace OFT.Rendering.Context
{
    /// <summary>Records what is drawn, one line an item, so a host can print it; text is measured at a fixed width a character.</summary>
    public class RenderContext
    {
        public RenderContext(Rectangle clipBounds) { ClipBounds = clipBounds; }
        public Rectangle ClipBounds { get; }
        public List<string> Drawn { get; } = new List<string>();
        /// <summary>
        /// Width is 0.6 times the font size for each character and height is 1.5 times the size, so
        /// "ABCD" at size 10 gives 24 by 15; ATAS measures with the real font, so widths differ for
        /// proportional text.
        /// </summary>
        public Size MeasureString(string text, RenderFont font) =>
            new Size((int)Math.Ceiling((text ?? "").Length * font.Size * 0.6), (int)Math.Ceiling(font.Size * 1.5));
        /// <summary>
        /// These draw calls only add a line of text to Drawn and ignore colors, pens and string
        /// format, unlike ATAS, which paints on the chart.
        /// </summary>
        public void FillRectangle(Color color, Rectangle rectangle) { Drawn.Add("fill rectangle " + rectangle); }
        public void FillEllipse(Color color, Rectangle rectangle) { Drawn.Add("fill ellipse " + rectangle); }
        public void DrawRectangle(RenderPen pen, Rectangle rectangle) { Drawn.Add("rectangle " + rectangle); }
        public void DrawEllipse(RenderPen pen, Rectangle rectangle) { Drawn.Add("ellipse " + rectangle); }
        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) { Drawn.Add($"line {x1},{y1} {x2},{y2}"); }
        public void DrawString(string text, RenderFont font, Color color, Rectangle rectangle, RenderStringFormat format)
        { Drawn.Add("text \"" + text + "\" " + rectangle); }
    }
}

namespace Utils.Common.Logging
{
    public static class LoggerHelper
    {
        /// <summary>
        /// Messages go to the console and the source argument is ignored, while the ATAS logger
        /// writes to the platform's own log.
        /// </summary>
        public static void LogInfo(object source, string message) { Console.WriteLine("[log] " + message); }
    }
}
