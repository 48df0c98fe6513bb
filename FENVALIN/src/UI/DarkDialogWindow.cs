/*
 * A dialog window whose look comes from the default style keyed to its own type. OnApplyTemplate
 * finds the named template parts and wires them up: the title grid handles dragging and
 * double-click maximize, the close button closes the window, and root-grid rectangles tagged
 * "ResizeRect" become resize handles. Close-button visibility and AllowResize can be set before
 * the template exists; they are held in fields and copied onto the parts once found. Resizing runs
 * in three steps: mouse-down sets a flag and captures the mouse, each move recomputes position and
 * size, and mouse-up clears the flag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace FENVALIN.UI
{
    [TemplatePart(Name = "PART_closeButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_rootGrid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_titleGrid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_windowBorder", Type = typeof(Border))]
    [TemplatePart(Name = "PART_titleText", Type = typeof(Border))]
    [TemplatePart(Name = "PART_titleContent", Type = typeof(Border))]
    public class DarkDialogWindow : Window
    {
        /// <summary>
        /// Pointer position, relative to the window, recorded on a single title-bar click; drag
        /// distance is measured from it.
        /// </summary>
        Point __windowMoveStart;
        Button __closeButton;
        Border __windowBorder;
        Grid __rootGrid;
        TextBlock __titleText;
        ContentPresenter __titleContent;
        bool __allowResize;
        /// <summary>
        /// Holds CloseButtonVisibility until OnApplyTemplate finds the button and copies it over.
        /// </summary>
        Visibility __closeButtonVisibility;
        /// <summary>
        /// True from mouse-down until mouse-up on a resize rectangle; moves are ignored while
        /// false.
        /// </summary>
        bool __resizeInProcess;

        public UIElement RootElement => __windowBorder;

        public bool AllowResize
        {
            get => __allowResize;
            set
            {
                __allowResize = value;
                this.ResizeMode = value ? ResizeMode.CanResize : ResizeMode.NoResize;
                // Transparency can only change before the native handle exists, so once the window
                // is shown only ResizeMode follows the value.
                if (new WindowInteropHelper(this).Handle == IntPtr.Zero)
                {
                    AllowsTransparency = value;
                }

                // Before the template is applied __rootGrid is null and this does nothing;
                // OnApplyTemplate applies the stored value instead.
                __rootGrid?.Children?.OfType<Rectangle>()
                            .Where(p => "ResizeRect" == p?.Tag as string)
                            .ToList()?.ForEach(p => p.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public DarkDialogWindow()
        {
            DefaultStyleKey = typeof(DarkDialogWindow);
        }

        // Using a DependencyProperty as the backing store for TitleTemplate.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TitleTemplateProperty = DependencyProperty.Register("TitleTemplate", typeof(object), typeof(DarkDialogWindow), new PropertyMetadata(TitleTemplatePropertyChangedCallback));

        public object TitleTemplate
        {
            get => GetValue(TitleTemplateProperty);
            set => SetValue(TitleTemplateProperty, value);
        }

        /// <summary>
        /// Writes through to the button once it exists and otherwise stores the value, so it can be
        /// set before or after templating.
        /// </summary>
        public Visibility CloseButtonVisibility
        {
            get => __closeButton?.Visibility ?? __closeButtonVisibility;
            set
            {
                if (__closeButton != null)
                {
                    __closeButton.Visibility = value;
                    return;
                }
                __closeButtonVisibility = value;
            }
        }

        static void TitleTemplatePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DarkDialogWindow).SetTitleVisibility();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            __windowBorder = GetTemplateChild("PART_windowBorder") as Border;

            var titleGrid = GetTemplateChild("PART_titleGrid") as Grid;
            titleGrid.MouseLeftButtonDown += Grid_MouseLeftButtonDown;
            titleGrid.MouseMove += Grid_MouseMove;

            __closeButton = GetTemplateChild("PART_closeButton") as Button;
            __closeButton.Visibility = __closeButtonVisibility;
            __closeButton.Click += closeButton_Click;

            __rootGrid = GetTemplateChild("PART_rootGrid") as Grid;

            __titleText = GetTemplateChild("PART_titleText") as TextBlock;
            __titleContent = GetTemplateChild("PART_titleContent") as ContentPresenter;
            SetTitleVisibility();

            // Only direct Rectangle children of the root grid whose Tag equals "ResizeRect" become
            // resize handles.
            foreach (Rectangle rect in (__rootGrid?.Children)?.OfType<Rectangle>().Where(p => "ResizeRect" == p?.Tag as string))
            {
                rect.MouseLeftButtonDown += Resize_Init;
                rect.MouseLeftButtonUp += Resize_End;
                rect.MouseMove += Resizing_Form;
                rect.Visibility = AllowResize ? Visibility.Visible : Visibility.Collapsed;
            }

        }

        /// <summary>
        /// No TitleTemplate shows the plain text block; a template shows the content presenter
        /// instead. Does nothing until both parts are found.
        /// </summary>
        void SetTitleVisibility()
        {
            if ((__titleText != null) && (__titleContent != null))
            {
                __titleText.Visibility = TitleTemplate == null ? Visibility.Visible : Visibility.Collapsed;
                __titleContent.Visibility = TitleTemplate != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximized and normal; a single click only records where a
            // drag may start.
            if (e.ClickCount == 2)
            {
                WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
            }
            else
            {
                __windowMoveStart = e.GetPosition(this);
            }
        }

        void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(this);

            if (e.LeftButton == MouseButtonState.Pressed && !IsMouseCaptured)
            {
                // DragMove starts only once the pointer passes the system drag threshold, so a
                // plain click or double click does not move the window.
                var xMouseDrag = Math.Abs(pos.X - __windowMoveStart.X) > SystemParameters.MinimumHorizontalDragDistance;
                var yMouseDrag = Math.Abs(pos.Y - __windowMoveStart.Y) > SystemParameters.MinimumVerticalDragDistance;
                if (xMouseDrag || yMouseDrag)
                {
                    DragMove();
                }
            }
        }

        void Resize_Init(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle senderRect)
            {
                __resizeInProcess = true;
                senderRect.CaptureMouse();
            }
        }

        void Resize_End(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle senderRect)
            {
                __resizeInProcess = false;
                senderRect.ReleaseMouseCapture();
            }
        }

        void Resizing_Form(object sender, MouseEventArgs e)
        {
            // Edges are chosen by substrings of the rectangle's Name, so "TopLeft" resizes both
            // axes; coordinates are window-relative with a 5-pixel outward offset.
            if (__resizeInProcess)
            {
                if (sender is Rectangle senderRect)
                {
                    var mousex = e.GetPosition(this).X;
                    var mousey = e.GetPosition(this).Y;
                    senderRect.CaptureMouse();
                    if (senderRect.Name.ToLower().Contains("right"))
                    {
                        mousex = mousex + 5;
                    }
                    // Left moves by the offset and width shrinks by the same amount: Left 200,
                    // Width 400, pointer x 25 gives mousex 20, Left 220, width 380.
                    if (senderRect.Name.ToLower().Contains("left"))
                    {
                        mousex = mousex - 5;
                        this.Left = this.Left + mousex;
                        mousex = this.Width - mousex;
                    }
                    if (senderRect.Name.ToLower().Contains("bottom"))
                    {
                        mousey = mousey + 5;
                        if (mousey > 0)
                        {
                            this.Height = mousey;
                        }
                    }
                    if (senderRect.Name.ToLower().Contains("top"))
                    {
                        mousey = mousey - 5;
                        this.Top = this.Top + mousey;
                        mousey = this.Height - mousey;
                    }
                    // Sizes are applied only when positive, so dragging past the opposite edge
                    // leaves that dimension unchanged.
                    if (mousex > 0 && (senderRect.Name.ToLower().Contains("right") || senderRect.Name.ToLower().Contains("left")))
                    {
                        this.Width = mousex;
                    }
                    if (mousey > 0 && (senderRect.Name.ToLower().Contains("bottom") || senderRect.Name.ToLower().Contains("top")))
                    {
                        this.Height = mousey;
                    }
                }
            }
        }
    }
}
