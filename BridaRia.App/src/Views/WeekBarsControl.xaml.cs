/*
 * Draws weekly visit counts as bars on the Chart canvas: Show clears it, centres the bars, draws a
 * baseline, one rounded bar per week with the last treated as the current one, and an optional
 * dashed goal line. Bar height is 13 units per day, clamped to 0–7 days, and weeks meeting a
 * positive goal use ReachedBrush. Only the current bar is animated, growing from its previous
 * day's level with a slight overshoot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BridaRia.App.Views;

/// Gráfica de visitas de la semana, dibujada en vectores y animada al mostrarse.
/// Cada día vale 13 px de altura.
public partial class WeekBarsControl : UserControl
{
    const int DaysPerWeek = 7;
    const double DayHeight = 13;
    /// <summary>
    /// Y coordinate of bar bottoms; seven days reach 98 - 91 = 7.
    /// </summary>
    const double Baseline = 98;
    const double BarWidth = 22;
    const double BarGap = 9;
    /// <summary>
    /// Height given to a zero-day bar so the week stays visible.
    /// </summary>
    const double EmptyStub = 5;
    const double PastOpacity = 0.7;
    const double PastReachedOpacity = 0.95;
    static readonly TimeSpan GrowDuration = TimeSpan.FromMilliseconds(800);
    static readonly TimeSpan GrowDelay = TimeSpan.FromMilliseconds(450);
    static readonly Brush ReachedBrush = Frozen("#FFFFD54F");
    static readonly Brush GoalLineBrush = Frozen("#CCFFFFFF");
    static readonly Brush BaselineBrush = Frozen("#59FFFFFF");

    public WeekBarsControl()
    {
        InitializeComponent();
    }

    /// Pinta la semana y, si se pide, hace crecer las barras desde la línea base.
    public void Show(IReadOnlyList<int> weeks, int goal, bool animate)
    {
        Chart.Children.Clear();
        if (weeks.Count == 0) return;

        // Example: 4 weeks span 4*22 + 3*9 = 115; with Chart.Width 200, left = (200 - 115) / 2 =
        // 42.5.
        double left = (Chart.Width - (weeks.Count * BarWidth + (weeks.Count - 1) * BarGap)) / 2;
        Chart.Children.Add(Horizontal(Baseline + 1, BaselineBrush, false));

        for (int i = 0; i < weeks.Count; i++)
        {
            bool isCurrent = i == weeks.Count - 1;
            // Clamps the count: 9 becomes 7, -2 becomes 0.
            int days = System.Math.Max(0, System.Math.Min(DaysPerWeek, weeks[i]));
            Rectangle bar = Bar(days, goal, isCurrent);
            double barLeft = left + i * (BarWidth + BarGap);
            Canvas.SetLeft(bar, barLeft);
            // Top is Baseline minus height so the bar stands on the baseline.
            Canvas.SetTop(bar, Baseline - bar.Height);
            Chart.Children.Add(bar);

            if (isCurrent)
            {
                // The dot takes the bar's fill, so it turns ReachedBrush too when the goal is met.
                MarkCurrentWeek(barLeft, bar.Fill);
                if (animate) Grow(bar, days);
            }
        }

        // Example: goal 5 puts the line at 98 - 65 = 33; goals above 7 sit at the top.
        if (goal > 0)
            Chart.Children.Add(Horizontal(Baseline - System.Math.Min(goal, DaysPerWeek) * DayHeight, GoalLineBrush, true));
    }

    /// <summary>
    /// A goal of 0 never marks a week as reached; the bottom-centre transform origin makes scaling
    /// grow upward from the baseline.
    /// </summary>
    static Rectangle Bar(int days, int goal, bool isCurrent)
    {
        bool reached = goal > 0 && days >= goal;
        return new Rectangle
        {
            Width = BarWidth,
            Height = days == 0 ? EmptyStub : days * DayHeight,
            RadiusX = 5,
            RadiusY = 5,
            Fill = reached ? ReachedBrush : Brushes.White,
            Opacity = isCurrent ? 1 : (reached ? PastReachedOpacity : PastOpacity),
            RenderTransformOrigin = new System.Windows.Point(0.5, 1),
            RenderTransform = new ScaleTransform()
        };
    }

    void MarkCurrentWeek(double barLeft, Brush fill)
    {
        var dot = new Ellipse { Width = 6, Height = 6, Fill = fill };
        Canvas.SetLeft(dot, barLeft + BarWidth / 2 - 3);
        Canvas.SetTop(dot, 102);
        Chart.Children.Add(dot);
    }

    /// Crece la barra desde la altura del día anterior y rebota un poco al final.
    static void Grow(Rectangle bar, int days)
    {
        // Example: 4 days gives from 39 over height 52, start 0.75; 1 day starts at 5/13; 0 days
        // gives 5/5 = 1, so no growth.
        double from = days <= 1 ? EmptyStub : (days - 1) * DayHeight;
        double start = from / bar.Height;
        var grow = new DoubleAnimation(start, 1, GrowDuration)
        {
            BeginTime = GrowDelay,
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
        };
        var transform = (ScaleTransform)bar.RenderTransform;
        // Setting the base value keeps the bar at its start height during the 450 ms delay.
        transform.ScaleY = start;
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    Line Horizontal(double y, Brush stroke, bool dashed)
    {
        // Inset 2 units from each edge of the canvas.
        var line = new Line { X1 = 2, X2 = Chart.Width - 2, Y1 = y, Y2 = y, Stroke = stroke, StrokeThickness = 1.5 };
        if (dashed) line.StrokeDashArray = new DoubleCollection { 3, 3 };
        return line;
    }

    /// <summary>
    /// Frozen brushes can be shared by every instance as statics.
    /// </summary>
    static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
