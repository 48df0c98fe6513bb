/*
 * Animated busy indicator. Eight ellipse colors share one RGB value and step down in alpha, and a
 * storyboard from the control's resources animates them. The layout root stays hidden until Start
 * is called. Setting ShapeColor rewrites all eight colors, and resizing scales the drawing from a
 * 30-unit base. Start shows the root and begins the storyboard through a delayed call; Stop hides
 * the root and stops the storyboard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FENVALIN.UI
{
    public partial class WaitIndicator : UserControl
    {
        #region Dependency properties
        /// <summary>
        /// Default fade ramp for white, from 0xDD down to 0x11 alpha. These properties are private
        /// and are written only by the ShapeColor callback.
        /// </summary>
        private static readonly DependencyProperty EllipseColorSeq1Property = DependencyProperty.Register("EllipseColorSeq1", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq2Property = DependencyProperty.Register("EllipseColorSeq2", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0xBB, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq3Property = DependencyProperty.Register("EllipseColorSeq3", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq4Property = DependencyProperty.Register("EllipseColorSeq4", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x77, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq5Property = DependencyProperty.Register("EllipseColorSeq5", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq6Property = DependencyProperty.Register("EllipseColorSeq6", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq7Property = DependencyProperty.Register("EllipseColorSeq7", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF), null));
        private static readonly DependencyProperty EllipseColorSeq8Property = DependencyProperty.Register("EllipseColorSeq8", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Color.FromArgb(0x11, 0xFF, 0xFF, 0xFF), null));

        /// <summary>
        /// Defaults to white, matching the defaults of the eight ramp properties. The callback runs
        /// only when the value changes, so those defaults must stay in step with this one.
        /// </summary>
        public static readonly DependencyProperty ShapeColorProperty = DependencyProperty.Register("ShapeColor", typeof(Color), typeof(WaitIndicator), new PropertyMetadata(Colors.White, new PropertyChangedCallback(OnShapeBrushPropertyChanged)));
        public Color ShapeColor
        {
            get
            {
                return (Color)GetValue(ShapeColorProperty);
            }
            set
            {
                SetValue(ShapeColorProperty, value);
            }
        }


        #endregion


        /// <summary>
        /// Read from Resources after InitializeComponent, so the XAML must define a Storyboard
        /// under the key IndicatorStoryboard for Start and Stop to work.
        /// </summary>
        private Storyboard IndicatorStoryboard;

        public WaitIndicator()
        {
            InitializeComponent();

            // Get the control's storyboard
            IndicatorStoryboard = (Storyboard)Resources["IndicatorStoryboard"];

            // Outside the designer the root stays hidden until Start is called; in the designer it
            // remains visible so it can be previewed.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
            }
            // Start calls Start_Delayed through this wrapper, built with 50 as its second
            // argument, instead of beginning the storyboard right away.
            __startDelay = new WPFDelayDelegate(Start_Delayed, 50);
        }

        WPFDelayDelegate __startDelay;
        public void Start()
        {
            LayoutRoot.Visibility = Visibility.Visible;
            __startDelay.Invoke();
        }

        /// <summary>
        /// Visibility is checked again because Stop may have collapsed the root between Start and
        /// this call; in that case the storyboard is not begun.
        /// </summary>
        void Start_Delayed()
        {
            // Start the animation, but only if this control is visible
            if (LayoutRoot.Visibility == Visibility.Visible)
            {
                IndicatorStoryboard.Begin();
            }
        }

        public void Stop()
        {
            // Hide the control
            LayoutRoot.Visibility = Visibility.Collapsed;

            // Stop the animation
            IndicatorStoryboard.Stop();

        }

        /// <summary>
        /// Keeps each ramp step's alpha and swaps in the new RGB. For example, red (255,0,0) makes
        /// the first step 0xDD,255,0,0 and the last step 0x11,255,0,0.
        /// </summary>
        private static void OnShapeBrushPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            WaitIndicator c = sender as WaitIndicator;
            Color shapeColor = c.ShapeColor;

            c.SetValue(EllipseColorSeq1Property, Color.FromArgb(0xDD, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq2Property, Color.FromArgb(0xBB, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq3Property, Color.FromArgb(0x99, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq4Property, Color.FromArgb(0x77, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq5Property, Color.FromArgb(0x55, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq6Property, Color.FromArgb(0x33, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq7Property, Color.FromArgb(0x22, shapeColor.R, shapeColor.G, shapeColor.B));
            c.SetValue(EllipseColorSeq8Property, Color.FromArgb(0x11, shapeColor.R, shapeColor.G, shapeColor.B));
        }
        /// <summary>
        /// Scales the drawing from a 30 by 30 base, so a 60 by 45 control gets ScaleX 2 and ScaleY
        /// 1.5. Width and height scale separately, so a non-square size stretches the drawing.
        /// </summary>
        void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            scaleWaiting.ScaleX = this.ActualWidth / 30;
            scaleWaiting.ScaleY = this.ActualHeight / 30;
        }
    }
}
