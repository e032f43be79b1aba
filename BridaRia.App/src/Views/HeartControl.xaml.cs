/*
 * Drives a WPF heart's looping animations from code-behind. Update picks Start or Stop from
 * IsLoaded, IsVisible and IsAnimated, and the Loaded, Unloaded and IsVisibleChanged handlers and
 * the IsAnimated callback all route through it. Start attaches forever-repeating animations, built
 * by Jump, Sway, Eased and Cycle, to named elements and transforms from the XAML. Stop removes
 * each one by passing null to BeginAnimation. The shared _moving flag makes both calls no-ops when
 * repeated, so Restart must Stop before Update for a compactness change to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BridaRia.App.Views
{
    /// <summary>
    /// An animated heart: it hops with squash and stretch, sways and blinks, with a
    /// pulsing glow, a shadow that shrinks while it is in the air, twinkling sparkles
    /// and mini hearts floating off. The animation only runs while the control is
    /// loaded, visible and <see cref="IsAnimated"/>.
    /// </summary>
    public partial class HeartControl : UserControl
    {
        /// <summary>
        /// Defaults to true. A change calls Update, so the heart only starts if it is also loaded
        /// and visible.
        /// </summary>
        public static readonly DependencyProperty IsAnimatedProperty =
            DependencyProperty.Register(
                nameof(IsAnimated), typeof(bool), typeof(HeartControl),
                new PropertyMetadata(true, (d, _) => ((HeartControl)d).Update()));

        /// <summary>
        /// The compact heart only hops, sways and blinks: no glow, shadow, sparkles or
        /// mini hearts.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(
                nameof(IsCompact), typeof(bool), typeof(HeartControl),
                new PropertyMetadata(false, (d, _) => ((HeartControl)d).Restart()));

        /// <summary>
        /// Hop, squash, shadow and sway share HopPeriod so they stay in step. Sway auto-reverses,
        /// so one full sway spans two hops.
        /// </summary>
        private static readonly TimeSpan HopPeriod = TimeSpan.FromMilliseconds(1000);
        private static readonly TimeSpan BlinkPeriod = TimeSpan.FromMilliseconds(2800);
        private static readonly TimeSpan GlowPeriod = TimeSpan.FromMilliseconds(1600);
        private static readonly TimeSpan TwinklePeriod = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan FloatPeriod = TimeSpan.FromMilliseconds(2200);

        /// <summary>
        /// Fractions of HopPeriod: with 1000 ms, take-off is at 140 ms, the apex at 480 ms and the
        /// landing at 800 ms, leaving 200 ms at rest. The squash steps at 0.12 and 0.82 put the
        /// anticipation just before take-off and the rebound just after landing.
        /// </summary>
        private const double TakeOffAt = 0.14;
        private const double ApexAt = 0.48;
        private const double LandingAt = 0.80;

        // How far she goes, in points.
        private const double HopHeight = 12.0;
        /// <summary>
        /// The heart tilts between -6 and +6 degrees.
        /// </summary>
        private const double SwayDegrees = 6.0;
        /// <summary>
        /// Shadow opacity on the floor. ShadowInTheAir is the shadow's X scale at the apex, 60% of
        /// its width.
        /// </summary>
        private const double ShadowOpacity = 0.3;
        private const double ShadowInTheAir = 0.6;

        /// <summary>
        /// Blink's ScaleY stays at 1 for 90% of 2800 ms (2520 ms), closes to 0.1 at about 2632 ms
        /// and is open again by about 2744 ms. These are linear frames through Cycle.
        /// </summary>
        private static readonly (double Value, double At)[] BlinkSteps =
        {
            (1, 0), (1, 0.9), (0.1, 0.94), (1, 0.98), (1, 1),
        };

        /// <summary>
        /// One entry per mini heart, by index. X is the final sideways offset and Drift the upward
        /// distance, which Float negates.
        /// </summary>
        private static readonly (double X, double Drift)[] Drifts =
        {
            (24, 42), (-26, 44), (10, 38), (-12, 46),
        };

        // One anticipation before the hop and one rebound after it.
        private static readonly (double X, double Y, double At)[] SquashSteps =
        {
            (1, 1, 0), (1.10, 0.90, 0.12), (0.93, 1.09, 0.26), (1, 1, 0.48),
            (0.96, 1.05, 0.70), (1.12, 0.88, 0.82), (0.98, 1.03, 0.92), (1, 1, 1),
        };

        /// <summary>
        /// Filled once in the constructor from XAML elements. Start and Stop walk them in the same
        /// order.
        /// </summary>
        private readonly Path[] _sparkles;
        private readonly Path[] _minis;
        /// <summary>
        /// True between Start and Stop, so neither runs twice in a row.
        /// </summary>
        private bool _moving;

        public HeartControl()
        {
            InitializeComponent();
            _sparkles = new[] { Spark1, Spark2, Spark3, Spark4 };
            _minis = new[] { Mini1, Mini2, Mini3, Mini4 };
            // Unloaded stops directly because IsLoaded would make Update stop anyway.
            Loaded += (_, _) => Update();
            Unloaded += (_, _) => Stop();
            IsVisibleChanged += (_, _) => Update();
        }

        public bool IsAnimated
        {
            get => (bool)GetValue(IsAnimatedProperty);
            set => SetValue(IsAnimatedProperty, value);
        }

        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>Rebuilds the animation, which depends on compactness.</summary>
        private void Restart()
        {
            // Start returns at once while _moving is true, so without this Stop a compactness
            // change would keep the old set of animations.
            Stop();
            Update();
        }

        private void Update()
        {
            // The property callbacks can fire before the control is loaded. Then this takes the
            // Stop branch, which does nothing while nothing runs.
            if (IsLoaded && IsVisible && IsAnimated) Start();
            else Stop();
        }

        private void Start()
        {
            if (_moving) return;
            _moving = true;

            // X and Y use the same positions so they change together. For example, at 0.12 X is
            // 1.10 and Y is 0.90, a squat just before take-off.
            Squash.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                Eased(HopPeriod, SquashSteps.Select(s => (s.X, s.At))));
            Squash.BeginAnimation(
                ScaleTransform.ScaleYProperty,
                Eased(HopPeriod, SquashSteps.Select(s => (s.Y, s.At))));

            // WPF's Y axis points down, so -HopHeight lifts the heart 12 points.
            Hop.BeginAnimation(TranslateTransform.YProperty, Jump(0, -HopHeight));
            Tilt.BeginAnimation(RotateTransform.AngleProperty, Sway());

            Blink.BeginAnimation(ScaleTransform.ScaleYProperty,
                Cycle(BlinkPeriod, TimeSpan.Zero, BlinkSteps));

            // A compact heart never starts the glow, shadow, sparkles or minis, though Stop still
            // clears them.
            if (IsCompact) return;

            // Opacity runs 0.6 to 1 at half the period and back, every 1600 ms, independent of the
            // hop.
            Glow.BeginAnimation(OpacityProperty, Cycle(
                GlowPeriod, TimeSpan.Zero,
                (0.6, 0), (1, 0.5), (0.6, 1)));

            // Her shadow fades and shrinks while she is in the air.
            Shadow.BeginAnimation(OpacityProperty, Jump(ShadowOpacity, 0.18));
            // Opacity drops from 0.3 to 0.18 at the apex while the width scale drops from 1 to
            // 0.6. This relies on the XAML giving the shadow a ScaleTransform.
            Shadow.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, Jump(1, ShadowInTheAir));

            // Sparkles stagger by their own count; minis stagger by Drifts.Length inside Float.
            for (var i = 0; i < _sparkles.Length; i++) Twinkle(_sparkles[i], i, _sparkles.Length);
            for (var i = 0; i < _minis.Length; i++) Float(_minis[i], Drifts[i], i);
        }

        private void Stop()
        {
            if (!_moving) return;
            _moving = false;

            Clear(Squash, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            Clear(Hop, TranslateTransform.YProperty);
            Clear(Tilt, RotateTransform.AngleProperty);
            Clear(Blink, ScaleTransform.ScaleYProperty);
            // Glow and Shadow are elements, not Animatable, so they are cleared directly rather
            // than through Clear.
            Glow.BeginAnimation(OpacityProperty, null);
            Shadow.BeginAnimation(OpacityProperty, null);
            Clear(Shadow.RenderTransform, ScaleTransform.ScaleXProperty);
            foreach (var sparkle in _sparkles)
            {
                sparkle.BeginAnimation(OpacityProperty, null);
                Clear(sparkle.RenderTransform, ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty);
            }

            foreach (var mini in _minis)
            {
                mini.BeginAnimation(OpacityProperty, null);
                Clear(mini.RenderTransform, TranslateTransform.XProperty, TranslateTransform.YProperty);
            }
        }

        /// <summary>
        /// Passing null removes the animation, so the property shows its base value again.
        /// </summary>
        private static void Clear(Animatable target, params DependencyProperty[] properties)
        {
            foreach (var property in properties) target.BeginAnimation(property, null);
        }

        /// <summary>One hop per period: still until take-off, eased up to the apex and back down to the landing.</summary>
        private static DoubleAnimationUsingKeyFrames Jump(double onFloor, double inTheAir)
        {
            // Discrete frames hold onFloor until take-off. The EaseOut rise slows near the apex
            // and the EaseIn fall speeds up into the landing. For Hop: 0 until 140 ms, -12 at 480
            // ms, 0 at 800 ms, held to 1000 ms.
            var jump = new DoubleAnimationUsingKeyFrames
            {
                Duration = HopPeriod,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            jump.KeyFrames.Add(new DiscreteDoubleKeyFrame(onFloor, KeyTime.FromPercent(0)));
            jump.KeyFrames.Add(new DiscreteDoubleKeyFrame(onFloor, KeyTime.FromPercent(TakeOffAt)));
            jump.KeyFrames.Add(new EasingDoubleKeyFrame(
                inTheAir, KeyTime.FromPercent(ApexAt), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            jump.KeyFrames.Add(new EasingDoubleKeyFrame(
                onFloor, KeyTime.FromPercent(LandingAt), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            jump.KeyFrames.Add(new DiscreteDoubleKeyFrame(onFloor, KeyTime.FromPercent(1)));
            return jump;
        }

        /// <summary>One eased sweep each way.</summary>
        private static DoubleAnimation Sway()
        {
            // Goes from -6 to +6 over 1000 ms and back over the next 1000 ms.
            return new DoubleAnimation(-SwayDegrees, SwayDegrees, HopPeriod)
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
        }

        /// <summary>
        /// A sparkle that lights up and grows, then fades and shrinks; the sparkles are
        /// staggered evenly over the period.
        /// </summary>
        private static void Twinkle(Path sparkle, int index, int count)
        {
            // With four sparkles the offsets are 0, 375, 750 and 1125 ms. BeginTime delays only
            // the first run; after that each repeats every 1500 ms.
            var offset = TimeSpan.FromMilliseconds(
                TwinklePeriod.TotalMilliseconds * index / count);
            sparkle.BeginAnimation(OpacityProperty, Cycle(
                TwinklePeriod, offset, (0, 0), (1, 0.3), (0, 0.7), (0, 1)));
            // One animation drives both axes, so the sparkle grows evenly from 0.2 to 1 at 30% of
            // the period.
            var waxWane = Cycle(
                TwinklePeriod, offset, (0.2, 0), (1, 0.3), (0.2, 0.7), (0.2, 1));
            sparkle.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, waxWane);
            sparkle.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, waxWane);
        }

        /// <summary>A mini heart drifts off, fading in quickly and out towards the end of its period.</summary>
        private static void Float(Path mini, (double X, double Drift) drift, int index)
        {
            // With four minis the offsets are 0, 550, 1100 and 1650 ms.
            var offset = TimeSpan.FromMilliseconds(
                FloatPeriod.TotalMilliseconds * index / Drifts.Length);
            mini.BeginAnimation(OpacityProperty, Cycle(
                FloatPeriod, offset, (0, 0), (0.95, 0.15), (0.8, 0.65), (0, 1)));
            // The first mini moves linearly to (24, -42) over 2200 ms, then snaps back to the
            // origin as it repeats. Its opacity is 0 at both ends, so the jump is not seen.
            mini.RenderTransform.BeginAnimation(TranslateTransform.XProperty, Cycle(
                FloatPeriod, offset, (0, 0), (drift.X, 1)));
            mini.RenderTransform.BeginAnimation(TranslateTransform.YProperty, Cycle(
                FloatPeriod, offset, (0, 0), (-drift.Drift, 1)));
        }

        /// <summary>
        /// A repeating sequence of sine-eased key frames over explicit (value, position)
        /// pairs.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames Eased(TimeSpan period, IEnumerable<(double, double)> steps)
        {
            var animation = new DoubleAnimationUsingKeyFrames
            {
                Duration = period,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // One SineEase serves every frame. Each frame eases the segment that leads into it.
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            foreach (var (value, at) in steps)
                animation.KeyFrames.Add(
                    new EasingDoubleKeyFrame(value, KeyTime.FromPercent(at), ease));
            return animation;
        }

        /// <summary>
        /// Like Eased, but with linear frames and a BeginTime. Before that time the property shows
        /// its base value.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames Cycle(
            TimeSpan period, TimeSpan start, params (double Value, double At)[] steps)
        {
            var animation = new DoubleAnimationUsingKeyFrames
            {
                Duration = period,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = start,
            };
            // Each position is a fraction of period, from 0 to 1.
            foreach (var (value, at) in steps)
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromPercent(at)));
            return animation;
        }
    }
}
