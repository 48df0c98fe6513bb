/*
 * A templated overlay that shows a progress ring over its Parent while Active is true. Setting
 * Active calls Activate or Deactivate, which both go through SetLoadingVisibility. If the template
 * has not been applied yet, the wanted state is kept in delayedStart and replayed in
 * OnApplyTemplate. While active, the panel takes focus from a focused control inside its Parent
 * and swallows key presses. On deactivation it gives focus back, unless it lost focus in between.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FENVALIN.UI
{
    [TemplatePart(Name = BlockingScreenName, Type = typeof(Grid))]
    [TemplatePart(Name = WaitIndicatorBorderName, Type = typeof(Border))]
    [TemplatePart(Name = WaitIndicatorName, Type = typeof(WaitIndicator))]
    [TemplateVisualState(Name = ActivedStateName, GroupName = ActiveStateGroupName)]
    [TemplateVisualState(Name = DeactivedStateName, GroupName = ActiveStateGroupName)]
    public class WaitingPanel : System.Windows.Controls.Control
    {
        private const string BlockingScreenName = "BlockingScreen";
        private const string WaitIndicatorBorderName = "WaitBorder";
        private const string WaitIndicatorName = "WaitIndicator";
        private const string ScaleBorderName = "scaleBorder";
        private const string ActivedStateName = "Actived";
        private const string DeactivedStateName = "Deactived";
        private const string ActiveStateGroupName = "ActiveStates";

        private Grid BlockingScreen;
        private ProgressRing Ring;
        private ScaleTransform ScaleBorder;

        public static readonly DependencyProperty ContentProperty =
                    DependencyProperty.Register("Content", typeof(object), typeof(WaitingPanel), null);

        /// <summary>
        /// This property also serves as the panel's own record of its state. SetLoadingVisibility
        /// writes it back after setting the ring, so the callback's second Activate or Deactivate
        /// call finds the ring already in that state and does not repeat the work.
        /// </summary>
        public static readonly DependencyProperty ActiveProperty =
            DependencyProperty.Register("Active", typeof(bool), typeof(WaitingPanel),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                    (o, a) => {
                        if ((bool)a.NewValue)
                        {
                            ((WaitingPanel)o).Activate();
                        }
                        else
                        {
                            ((WaitingPanel)o).Deactivate();
                        }
                    }));

        public object Content

        {

            get { return GetValue(ContentProperty); }

            set { SetValue(ContentProperty, value); }

        }

        public bool Active
        {
            get { return (bool)GetValue(ActiveProperty); }
            set { SetValue(ActiveProperty, value); }
        }

        public WaitingPanel()
        {
            // Uses the theme style keyed on this type, which must supply the template parts read
            // in OnApplyTemplate. The panel is kept out of the tab order and out of keyboard
            // focus.
            DefaultStyleKey = typeof(WaitingPanel);

            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.None);
            IsTabStop = false;
            Focusable = false;

        }

        public override void OnApplyTemplate()
        {
            BlockingScreen = GetTemplateChild(BlockingScreenName) as Grid;
            Ring = GetTemplateChild("_ring") as ProgressRing;
            ScaleBorder = GetTemplateChild(ScaleBorderName) as ScaleTransform;

            // The BlockingScreen grid and a ProgressRing named _ring are required; a missing
            // scaleBorder does not stop the template.
            if (BlockingScreen == null || Ring == null)
                throw new Exception("All template parts must be defined");

            base.OnApplyTemplate();
            // Replays any Activate or Deactivate made before the template existed, now that Ring
            // is set.
            if (delayedStart.HasValue)
                SetLoadingVisibility(delayedStart.Value);
        }

        void WaitBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Marked obsolete with error set to true, so code that sets Visibility on a WaitingPanel
        /// does not compile.
        /// </summary>
        [Obsolete("Visibility should not be set on the WaitPanel, instead use Activate() and Deactivate() to hide and show the WaitingPanel", true)]
        public new Visibility Visibility
        {
            get { return base.Visibility; }
            set { base.Visibility = value; }
        }

        public void Activate()
        {
            //Only if not already active
            if (!IsLoadingShown())
            {
                // Focus is taken only when the focused control in the Parent's focus scope lies
                // inside Parent and is not the panel itself. Otherwise nothing is stored to
                // restore later.
                if (Parent is UIElement)
                {
                    var control = FocusManager.GetFocusedElement(FocusManager.GetFocusScope(Parent)) as Control;

                    if (control != null && control != this && VisualTreeHelperUtil.IsAncestor(control, Parent, true))
                    {
                        // retain the last focused control

                        _lastFocusedControl = control;
                        // Give the control focus to prevent Tabbing form occuring
                        this.Focus(false);
                        // Subscribe to Focus Lost event to restore focus
                        LostFocus += WaitingPanel_LostFocus;
                        // Set the loading visibility
                        SetLoadingVisibility(true);

                        return;
                    }
                }

                _lastFocusedControl = null;
                // Set the loading visibility
                SetLoadingVisibility(true);
            }

        }

        public void Deactivate()
        {
            //Only if not already deactive
            if (IsLoadingShown())
            {
                // Unsubscribed here because Activate adds the handler again on each activation
                // that takes focus.
                LostFocus -= WaitingPanel_LostFocus;
                SetLoadingVisibility(false);
                if (_lastFocusedControl != null)
                {
                    _lastFocusedControl.Focus(false);
                    _lastFocusedControl = null;
                }
            }
            else
            {
                // Before the template exists, a pending state is cleared, and SetLoadingVisibility
                // then stores false, so OnApplyTemplate will apply the hidden state.
                if (delayedStart != null)
                {
                    delayedStart = null;
                    SetLoadingVisibility(false);
                }

            }
        }

        /// <summary>
        /// If focus leaves the panel while it is active, focus is no longer restored on Deactivate.
        /// </summary>
        void WaitingPanel_LostFocus(object sender, RoutedEventArgs e)
        {
            _lastFocusedControl = null;
        }
        #region Key Handling

        /// <summary>
        /// When the WaitingPanel has focus suppress all key events
        /// we don't need to do any additional handling as the set focus call
        /// will bring focus back
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
        }

        #endregion



        /// <summary>
        /// Sets Ring.IsActive first and then Active, so the Active callback sees the ring already
        /// in its new state. With no ring yet, the request is only recorded.
        /// </summary>
        protected virtual void SetLoadingVisibility(bool visible)
        {
            if (Ring != null)
                Active = Ring.IsActive = visible;
            else
                delayedStart = visible;
        }

        private bool? delayedStart = null;
        private Control _lastFocusedControl;

        private bool IsLoadingShown()
        {
            // Before the template is applied, only a stored true counts as shown.
            return Ring != null ? Ring.IsActive : delayedStart == true;
        }
    }
}
