/*
 * A content control that carries three bindable options: SetFill (default true), SetStroke
 * (default false) and StrokeThickness (default 0.0). The control only stores these values; it
 * draws nothing in code. Setting DefaultStyleKey to its own type makes WPF apply the default style
 * registered for PathIcon rather than the one for ContentControl. That style decides how the
 * options affect the rendered icon.
 */
using System.Windows;
using System.Windows.Controls;

namespace FENVALIN.UI
{
    public class PathIcon : ContentControl
    {
        #region Dependency Properties
        public static readonly DependencyProperty SetFillProperty = 
            DependencyProperty.Register("SetFill", typeof(bool), typeof(PathIcon), new PropertyMetadata(true));
        public static readonly DependencyProperty SetStrokeProperty =
            DependencyProperty.Register("SetStroke", typeof(bool), typeof(PathIcon), new PropertyMetadata(false));
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(PathIcon), new PropertyMetadata(0.0));
        #endregion

        #region Props
        public bool SetFill
        {
            get { return (bool)GetValue(SetFillProperty); }
            set { SetValue(SetFillProperty, value); }
        }

        public bool SetStroke
        {
            get { return (bool)GetValue(SetStrokeProperty); }
            set { SetValue(SetStrokeProperty, value); }
        }
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }
        #endregion

        #region Constructors
        public PathIcon()
        {
            // Without this line the control would pick up ContentControl's default style instead
            // of the style keyed to PathIcon.
            this.DefaultStyleKey = typeof(PathIcon);
        }
        #endregion
    }
}
