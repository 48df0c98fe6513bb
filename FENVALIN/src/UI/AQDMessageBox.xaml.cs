/*
 * Shows a modal WPF message box whose text, caption, icon and buttons are built at run time, and
 * returns the button the user clicked. Every public Show overload fills in defaults, such as a
 * null owner, an empty caption, an OK button, no icon or no default, and passes the call on. All
 * of them end at the overload that takes an owner, inlines, a button list, icon content and a
 * default button. That overload builds the window, runs ShowDialog and reads the DialogResult
 * property that btn_Click sets. Work that creates WPF elements runs inside GetDispatcher().Invoke
 * so it happens on that dispatcher's thread. Overloads that take MessageBoxButton values or string
 * lists wrap their labels in AQDMessageBoxButton objects and map the chosen one back by its
 * Content string.
 */
namespace FENVALIN.UI;


using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

public partial class AQDMessageBox : DarkDialogWindow
{
    /// <summary>
    /// Set only in btn_Click from the clicked Button's Tag, so it stays null when the window closes
    /// any other way, such as the title-bar close button. The MessageBoxResult overload turns that
    /// null into Cancel and the string-list overloads return it as null. Because it is declared
    /// here, reading it through an AQDMessageBox reference gives the button description, not
    /// Window's bool?.
    /// </summary>
    public AQDMessageBoxButton DialogResult { get; private set; }

    private AQDMessageBox() : this(null)
    {
        ;
    }

    /// <summary>
    /// Sets the ownership and placement shared by all dialogs. A given WPF owner centres the dialog
    /// on it. Without one, the host application's main window handle, when available, becomes the
    /// native owner, so the dialog centres on that window and stays above it. With neither, the
    /// dialog centres on the screen.
    /// </summary>
    private AQDMessageBox(Window owner)
    {
        this.InitializeComponent();

        this.Owner = owner;
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        if (this.Owner != null)
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // MainWindow may be null or may not have a handle yet; both cases keep the screen
            // centring set above.
            var acadHandle = AcApp.MainWindow?.Handle ?? IntPtr.Zero;
            if (acadHandle != IntPtr.Zero)
            {
                // WindowInteropHelper lets a native handle own a WPF window; it is set before the
                // window is shown, so ownership holds from the first display.
                var helper = new WindowInteropHelper(this);
                helper.Owner = acadHandle;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        // Caps the size at the desktop work area so a long message cannot push the window and its
        // buttons off screen.
        this.MaxWidth = SystemParameters.WorkArea.Width;
        this.MaxHeight = SystemParameters.WorkArea.Height;

    }
    /// <summary>
    /// Fills the window made by the owner constructor with the message inlines, caption, icon and
    /// one control per button description. Normal buttons go into three panels by their Alignment,
    /// and hyperlink descriptions become links in the left panel.
    /// </summary>
    private AQDMessageBox(
        Window owner,
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<AQDMessageBoxButton> buttons,
        object iconContent,
        AQDMessageBoxButton defaultButton) : this(owner)
    {
        // A null or empty inline sequence collapses the message label, so it takes no layout
        // space.
        if (messageBoxInlines == null || !messageBoxInlines.Any())
        {
            this.lblMessage.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.lblMessage.Inlines.AddRange(messageBoxInlines);
        }

        this.Title = caption;

        this.iconContentPresenter.Content = iconContent;
        // Null content leaves the presenter empty and without a margin; a non-null icon gets a
        // margin that spaces it from the message and the bottom edge.
        if (iconContent != null)
        {
            this.iconContentPresenter.Margin = new Thickness(5, 0, 10, 5);
        }

        if (buttons != null)
        {

            // The two brushes are created once and shared by every hyperlink text block built in
            // the loop.
            Style buttonStyle = null;
            SolidColorBrush transparent = new SolidColorBrush(Colors.Transparent);
            SolidColorBrush blue = new SolidColorBrush(Colors.Blue);
            try
            { // to use the shared dialog window style, if present in resources
                // Looks only in this window's own Resources. A missing key or a value that is not
                // a Style leaves buttonStyle null, and the buttons keep their default look.
                buttonStyle = this.Resources["DialogWindowButton"] as Style;
            }
            catch
            {
                ; // ignore errors
            }

            foreach (var item in buttons)
            {
                // A hyperlink entry's Content must form an absolute URI string; otherwise new Uri
                // throws UriFormatException and no dialog is shown. The visible link text is
                // always the fixed More details, never the Content.
                if (item.IsHyperlink)
                {

                    // The fixed MaxHeight and Width keep the link's text block about the size of a
                    // button slot in the left panel.
                    TextBlock txblock = new()
                    {
                        MaxHeight = 25,
                        Width = 100,
                        Background = transparent,
                        Foreground = blue,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                    };
                    Hyperlink hl = new()
                    {
                        IsEnabled = true,
                        NavigateUri = new Uri($"{item.Content}"),
                        TargetName = "_blank"
                    };
                    // Clicking the link opens it through Hl_Click; it does not close the dialog or
                    // set DialogResult.
                    hl.Click += Hl_Click;
                    hl.Inlines.Add(new Run("More details"));
                    txblock.Inlines.Add(hl);
                    txblock.Tag = item;
                    // Inserting at index 0 places every link before the left-aligned buttons and
                    // reverses the order of several links: links A then B end up as B, A, followed
                    // by the buttons.
                    LeftAlignedButtons.Children.Insert(0, txblock);
                }
                else
                {
                    // Tag holds the description object, so btn_Click can return it and the focus
                    // search below can find this control by reference.
                    Button btn = new()
                    {
                        Tag = item,
                        Content = item.Content,
                        MinWidth = item.MinWidth
                    };

                    if (buttonStyle != null)
                    {
                        btn.Style = buttonStyle;
                    }

                    btn.Click += this.btn_Click;

                    // Left and centre buttons get a 5-unit gap on their left, right-aligned ones
                    // get it on their right, and every button gets 5 units below it.
                    switch (item.Alignment)
                    {
                        case AlignmentX.Left:
                            btn.Margin = new Thickness(5, 0, 0, 5);
                            this.LeftAlignedButtons.Children.Add(btn);
                            break;
                        case AlignmentX.Center:
                            btn.Margin = new Thickness(5, 0, 0, 5);
                            this.CenterAlignedButtons.Children.Add(btn);
                            break;
                        case AlignmentX.Right:
                            btn.Margin = new Thickness(0, 0, 5, 5);
                            this.RightAlignedButtons.Children.Add(btn);
                            break;
                    }
                }
            }

            // Focus a button
            var btnToFocus = defaultButton ?? buttons?.Where(p => !p.IsHyperlink).DefaultIfEmpty(null).FirstOrDefault();


            // btnToFocus is the requested default or else the first non-hyperlink description;
            // when there is neither, nothing receives focus.
            if (btnToFocus != null)
            {
                // Matches controls by Tag reference, checking the left, centre and right panels in
                // turn. A default that is a hyperlink entry, or an object not in buttons, finds no
                // Button, so no focus is set.
                var buttonToFocus = LeftAlignedButtons.Children.OfType<Button>().Where(r => r.Tag == btnToFocus).DefaultIfEmpty(null).FirstOrDefault()
               ?? CenterAlignedButtons.Children.OfType<Button>().Where(r => r.Tag == btnToFocus).DefaultIfEmpty(null).FirstOrDefault()
               ?? RightAlignedButtons.Children.OfType<Button>().Where(r => r.Tag == btnToFocus).DefaultIfEmpty(null).FirstOrDefault();

                if (buttonToFocus != null)
                {
                    // Focus waits for the Loaded event because a control that is not yet in a
                    // shown window's visual tree cannot take keyboard focus.
                    buttonToFocus.Loaded += this.btn_Loaded;
                }
            }
        }
    }

    /// <summary>
    /// Passes the link's absolute URI to the shell, so the system's default handler for that scheme
    /// opens it, outside the dialog.
    /// </summary>
    private void Hl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink hyperlink && hyperlink.NavigateUri is Uri uri)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void btn_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // make sure this is only called once
            btn.Loaded -= this.btn_Loaded;
            // ApplicationIdle runs the focus call only after the dispatcher has finished
            // higher-priority work, such as layout and rendering of the newly shown window.
            this.Dispatcher.BeginInvoke(new Action(() => btn.Focus()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Only the generated Button controls subscribe to this handler.
    /// </summary>
    private void btn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Stores the clicked description and closes the window, which ends ShowDialog in the
            // Show overload that created it.
            DialogResult = button.Tag as AQDMessageBoxButton;
            this.Close();
        }
        else
        {
            var linkBttn = (sender as Control)?.Tag as AQDMessageBoxButton;
            var link = $"{linkBttn?.Content}";

            if (!string.IsNullOrWhiteSpace(link))
            {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
        }
    }

    /// <summary>
    /// Shows a message box with the given text and an OK button.
    /// </summary>
    /// <param name="messageBoxText">The text to display.</param>
    /// <returns>The result of the button the user chose.</returns>
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(string messageBoxText)
    {
        // The cast selects the Window overload, because a bare null could also match Show(string,
        // string). Overloads without an owner pass null, so the constructor falls back to the host
        // main window or the screen centre.
        return Show((Window)null, messageBoxText);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(IEnumerable<Inline> messageBoxInlines)
    {
        return Show(null, messageBoxInlines);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(string messageBoxText, string caption)
    {
        return Show(null, messageBoxText, caption);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(IEnumerable<Inline> messageBoxInlines, string caption)
    {
        return Show(null, messageBoxInlines, caption);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
    {
        return Show(null, messageBoxText, caption, button);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button)
    {
        return Show(null, messageBoxInlines, caption, button);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        return Show(null, messageBoxText, caption, button, icon);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        return Show(null, messageBoxInlines, caption, button, icon);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        return Show(null, messageBoxText, caption, button, icon, defaultResult);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        return Show(null, messageBoxInlines, caption, button, icon, defaultResult);
    }

    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, string messageBoxText)
    {
        // An empty caption gives the dialog an empty title.
        return Show(owner, messageBoxText, "");
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, IEnumerable<Inline> messageBoxInlines)
    {
        return Show(owner, messageBoxInlines, "");
    }

    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
    {
        // Each overload in this chain fills in one default: an OK button, then no icon, then no
        // default result.
        return Show(owner, messageBoxText, caption, MessageBoxButton.OK);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, IEnumerable<Inline> messageBoxInlines, string caption)
    {
        return Show(owner, messageBoxInlines, caption, MessageBoxButton.OK);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
    {
        return Show(owner, messageBoxText, caption, button, MessageBoxImage.None);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button)
    {
        return Show(owner, messageBoxInlines, caption, button, MessageBoxImage.None);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        return Show(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        return Show(owner, messageBoxInlines, caption, button, icon, MessageBoxResult.None);
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        // The text is wrapped in a Run inside Invoke because Run is a WPF element and must be
        // created on the dispatcher thread that shows the dialog. Empty text still yields one Run,
        // so the label stays visible here, unlike in the AQDMessageBoxButton overload that takes
        // text.
        MessageBoxResult ret = MessageBoxResult.None;
        GetDispatcher().Invoke(() =>
        {
            ret = Show(owner, new List<Inline> { new Run(messageBoxText) }, caption, button, icon, defaultResult);
        });
        return ret;
    }
    [System.Security.SecurityCritical]
    public static MessageBoxResult Show(Window owner, IEnumerable<Inline> messageBoxInlines, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        // Converts the WPF button set into descriptions in reading order. A value outside the four
        // handled cases leaves the list empty.
        AQDMessageBoxButton defaultButton = null;
        List<AQDMessageBoxButton> buttons = new List<AQDMessageBoxButton>();
        switch (button)
        {
            case MessageBoxButton.OK:
                buttons.Add(new AQDMessageBoxButton("OK", false));
                break;
            case MessageBoxButton.OKCancel:
                buttons.Add(new AQDMessageBoxButton("OK", false));
                buttons.Add(new AQDMessageBoxButton("Cancel", false));
                break;
            case MessageBoxButton.YesNo:
                buttons.Add(new AQDMessageBoxButton("Yes", false));
                buttons.Add(new AQDMessageBoxButton("No", false));
                break;
            case MessageBoxButton.YesNoCancel:
                buttons.Add(new AQDMessageBoxButton("Yes", false));
                buttons.Add(new AQDMessageBoxButton("No", false));
                buttons.Add(new AQDMessageBoxButton("Cancel", false));
                break;
        }

        // The default is found by its label. A result with no button in the set, such as Yes with
        // OK, leaves defaultButton null, and the first button gets focus instead; None also leaves
        // it null.
        switch (defaultResult)
        {
            case MessageBoxResult.OK:
                defaultButton = buttons.Where(r => r.Content as string == "OK").FirstOrDefault();
                break;
            case MessageBoxResult.Cancel:
                defaultButton = buttons.Where(r => r.Content as string == "Cancel").FirstOrDefault();
                break;
            case MessageBoxResult.Yes:
                defaultButton = buttons.Where(r => r.Content as string == "Yes").FirstOrDefault();
                break;
            case MessageBoxResult.No:
                defaultButton = buttons.Where(r => r.Content as string == "No").FirstOrDefault();
                break;
        }

        // Passes the MessageBoxImage on unchanged, so the overload that turns it into an Image
        // runs next.
        var messageBoxResult = Show(owner, messageBoxInlines, caption, buttons, icon, defaultButton);

        // Null means the window closed without a button click, and that is reported as Cancel even
        // for an OK-only dialog.
        if (messageBoxResult == null)
        {
            return MessageBoxResult.Cancel;
        }

        // Labels are compared as exact strings, the same ones created in the switch above.
        if (messageBoxResult.Content as string == "OK")
        {
            return MessageBoxResult.OK;
        }

        if (messageBoxResult.Content as string == "Cancel")
        {
            return MessageBoxResult.Cancel;
        }

        if (messageBoxResult.Content as string == "Yes")
        {
            return MessageBoxResult.Yes;
        }

        if (messageBoxResult.Content as string == "No")
        {
            return MessageBoxResult.No;
        }

        return MessageBoxResult.None;
    }

    /// <summary>
    /// Forwards with a null owner. The string-list overloads return the clicked label, or null when
    /// the dialog closes without a click.
    /// </summary>
    public static string Show(
        string messageBoxText,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        MessageBoxImage icon,
        string defaultButton)
    {
        return Show(
            null,
            messageBoxText,
            caption,
            buttons,
            buttonAlignment,
            icon,
            defaultButton);
    }

    public static string Show(
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        MessageBoxImage icon,
        string defaultButton)
    {
        return Show(
            null,
            messageBoxInlines,
            caption,
            buttons,
            buttonAlignment,
            icon,
            defaultButton);
    }

    public static string Show(
        string messageBoxText,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        object iconContent,
        string defaultButton)
    {
        return Show(
            null,
            messageBoxText,
            caption,
            buttons,
            buttonAlignment,
            iconContent,
            defaultButton);
    }

    public static string Show(
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        object iconContent,
        string defaultButton)
    {
        return Show(
            null,
            messageBoxInlines,
            caption,
            buttons,
            buttonAlignment,
            iconContent,
            defaultButton);
    }

    public static AQDMessageBoxButton Show(
        string messageBoxText,
        string caption,
        List<AQDMessageBoxButton> buttons,
        MessageBoxImage icon,
        AQDMessageBoxButton defaultButton)
    {
        return Show(
            null,
            messageBoxText,
            caption,
            buttons,
            icon,
            defaultButton);
    }

    public static AQDMessageBoxButton Show(
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<AQDMessageBoxButton> buttons,
        MessageBoxImage icon,
        AQDMessageBoxButton defaultButton)
    {
        return Show(
            null,
            messageBoxInlines,
            caption,
            buttons,
            icon,
            defaultButton);
    }

    public static AQDMessageBoxButton Show(
        string messageBoxText,
        string caption,
        List<AQDMessageBoxButton> buttons,
        object iconContent,
        AQDMessageBoxButton defaultButton)
    {
        return Show(
            null,
            messageBoxText,
            caption,
            buttons,
            iconContent,
            defaultButton);
    }

    public static AQDMessageBoxButton Show(
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<AQDMessageBoxButton> buttons,
        object iconContent,
        AQDMessageBoxButton defaultButton)
    {
        return Show(
            null,
            messageBoxInlines,
            caption,
            buttons,
            iconContent,
            defaultButton);
    }
    public static string Show(
        Window owner,
        string messageBoxText,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        MessageBoxImage icon,
        string defaultButton)
    {
        string ret = null;
        // The icon Image is created inside Invoke because it is a WPF control bound to the
        // dispatcher thread. The nested Show call makes its own Invoke, which runs directly
        // because it is already on that thread.
        GetDispatcher().Invoke(() =>
        {
            var iconImage = ImageFromMessageBoxImage(icon);
            ret = Show(
                owner,
                 messageBoxText,
                 caption,
                 buttons,
                 buttonAlignment,
                 iconImage,
                 defaultButton);
        });
        return ret;
    }

    public static string Show(
        Window owner,
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        MessageBoxImage icon,
        string defaultButton)
    {
        string ret = null;
        // Same as the text form above, except the message arrives as prepared inlines.
        GetDispatcher().Invoke(() =>
        {
            var iconImage = ImageFromMessageBoxImage(icon);
            ret = Show(
                owner,
                 messageBoxInlines,
                 caption,
                 buttons,
                 buttonAlignment,
                 iconImage,
                 defaultButton);
        });
        return ret;
    }

    public static string Show(
        Window owner,
        string messageBoxText,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        object iconContent,
        string defaultButton)
    {
        // Every label becomes a non-hyperlink description with the one shared alignment, so all
        // buttons land in the same panel in list order. A null list makes Select throw
        // ArgumentNullException.
        var messageBoxButtons = buttons.Select(p => new AQDMessageBoxButton(p, false)
        {
            Alignment = buttonAlignment
        })
            .ToList();
        // The default is the first description whose non-blank label equals defaultButton exactly,
        // and a blank or unmatched default leaves it null. With duplicate labels the first copy is
        // chosen, and the returned label cannot tell the copies apart.
        var defaultMessageBoxButton = messageBoxButtons.Where(p => p?.Content is string caption && !string.IsNullOrWhiteSpace(caption) && caption == defaultButton)
            .DefaultIfEmpty(null)
            .FirstOrDefault();


        // Returns the clicked button's label, or null when the window closed without a click.
        return Show(
            owner,
            messageBoxText,
            caption,
            messageBoxButtons,
            iconContent,
            defaultMessageBoxButton)?.Content as string;
    }

    public static string Show(
        Window owner,
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<string> buttons,
        AlignmentX buttonAlignment,
        object iconContent,
        string defaultButton)
    {
        var messageBoxButtons = buttons.Select(p => new AQDMessageBoxButton(p, false)
        {
            Alignment = buttonAlignment
        })
            .ToList();
        // Same label matching as above: for ["Yes","No"] with defaultButton "No", the second
        // description gets the initial focus.
        var defaultMessageBoxButton = messageBoxButtons.Where(p => p?.Content is string caption && !string.IsNullOrWhiteSpace(caption) && caption == defaultButton)
            .DefaultIfEmpty(null)
            .FirstOrDefault();


        return Show(
            owner,
            messageBoxInlines,
            caption,
            messageBoxButtons,
            iconContent,
            defaultMessageBoxButton)?.Content as string;
    }

    public static AQDMessageBoxButton Show(
        Window owner,
        string messageBoxText,
        string caption,
        List<AQDMessageBoxButton> buttons,
        MessageBoxImage icon,
        AQDMessageBoxButton defaultButton)
    {
        AQDMessageBoxButton ret = null;

        // Creates the icon Image on the dispatcher thread, then passes it on as icon content.
        GetDispatcher().Invoke(() =>
        {
            var iconImage = ImageFromMessageBoxImage(icon);
            ret = Show(
                owner,
                 messageBoxText,
                 caption,
                 buttons,
                 iconImage,
                 defaultButton);
        });
        return ret;
    }

    public static AQDMessageBoxButton Show(
        Window owner,
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<AQDMessageBoxButton> buttons,
        MessageBoxImage icon,
        AQDMessageBoxButton defaultButton)
    {
        AQDMessageBoxButton ret = null;

        GetDispatcher().Invoke(() =>
        {
            var iconImage = ImageFromMessageBoxImage(icon);
            ret = Show(
                owner,
                 messageBoxInlines,
                 caption,
                 buttons,
                 iconImage,
                 defaultButton);
        });
        return ret;
    }

    public static AQDMessageBoxButton Show(
        Window owner,
        string messageBoxText,
        string caption,
        List<AQDMessageBoxButton> buttons,
        object iconContent,
        AQDMessageBoxButton defaultButton)
    {
        AQDMessageBoxButton ret = null;

        GetDispatcher().Invoke(() =>
        {
            // Null or empty text passes null inlines, which collapses the message label; otherwise
            // the text becomes one Run created on the dispatcher thread.
            ret = Show(
            owner,
            !string.IsNullOrEmpty(messageBoxText) ? new List<Inline> { new Run(messageBoxText) } : null,
            caption,
            buttons,
            iconContent,
            defaultButton);
        });
        return ret;
    }

    /// <summary>
    /// The final step of every Show path. It builds the window on the dispatcher thread, blocks in
    /// ShowDialog until the window closes, and returns the description that btn_Click stored, or
    /// null.
    /// </summary>
    public static AQDMessageBoxButton Show(
        Window owner,
        IEnumerable<Inline> messageBoxInlines,
        string caption,
        List<AQDMessageBoxButton> buttons,
        object iconContent,
        AQDMessageBoxButton defaultButton)
    {
        AQDMessageBoxButton ret = null;

        GetDispatcher().Invoke(() =>
        {
            AQDMessageBox newWin = new AQDMessageBox(
                owner,
                messageBoxInlines,
                caption,
                buttons,
                iconContent,
                defaultButton);

            // ShowDialog runs a nested message loop, so this Invoke, and any caller on another
            // thread, waits until the user closes the dialog.
            newWin.ShowDialog();

            // newWin is typed as AQDMessageBox, so this reads the description property, not
            // Window's bool? result.
            ret = newWin.DialogResult;
        });
        return ret;
    }

    /// <summary>
    /// Maps a MessageBoxImage to a 48 by 48 image from the assembly's Media folder, or returns null
    /// for None. Hand and Stop share Error's value, Exclamation shares Warning's and Asterisk
    /// shares Information's, so they show the same images.
    /// </summary>
    private static Image ImageFromMessageBoxImage(MessageBoxImage icon)
    {
        Image ret = null;

        if (icon != MessageBoxImage.None)
        {
            Uri uri;
            switch (icon)
            {
                case MessageBoxImage.Error:
                    uri = new Uri("../Media/error.png", UriKind.Relative);
                    break;
                case MessageBoxImage.Information:
                    uri = new Uri("../Media/information.png", UriKind.Relative);
                    break;
                case MessageBoxImage.Question:
                    uri = new Uri("../Media/question.png", UriKind.Relative);
                    break;
                // Any value not matched above falls through to here and shows the warning image.
                default:
                case MessageBoxImage.Warning:
                    uri = new Uri("../Media/warning.png", UriKind.Relative);
                    break;
            }

            var baseUri = new Uri($"pack://application:,,,/{typeof(AQDMessageBox).Assembly.GetName().Name};component/UI/");
            ret = new Image
            {
                Width = 48,
                Height = 48,
                Source = new BitmapImage(new Uri(baseUri, uri))
            };
        }

        return ret;
    }

    /// <summary>
    /// Every Show path that calls Invoke runs its work on this dispatcher's thread. Callers on
    /// other threads block until that work, including the modal dialog, has finished.
    /// </summary>
    private static System.Windows.Threading.Dispatcher GetDispatcher()
    {
        return FENVALIN.AQ8.ToAQ8IPC.__syncControl.Dispatcher;
    }
}
