/*
 * Shows a filterable grid of line items for the user to pick one. Which constructor is used fixes
 * the item type, either drawing requests or full line-item details. That choice sets a flag, and
 * the flag decides which list the grid and the filter work on. After the window closes, the caller
 * reads Selected or FullSelected.
 */
using Shared.Cad;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FENVALIN.UI;
public partial class LineItemLinkDialog : DarkDialogWindow
{
    /// <summary>
    /// The original list is kept unchanged; the view is the filtered copy shown in the grid.
    /// </summary>
    private List<AddDrawingRequest>? __dataSet;
    private List<AddDrawingRequest>? __view;

    private List<LineItemFullDetails>? __fullDataSet;
    private List<LineItemFullDetails>? __fullView;

    /// <summary>
    /// Set only by the full-details constructor.
    /// </summary>
    private bool __isUsingFullDetails;

    public AddDrawingRequest? Selected
    {
        get
        {
            // Null when nothing is selected or the selected row is the other item type.
            return gridValues?.SelectedValue as AddDrawingRequest;
        }
    }

    public LineItemFullDetails? FullSelected
    {
        get
        {
            return gridValues?.SelectedValue as LineItemFullDetails;
        }
    }

    private LineItemLinkDialog()
    {
        InitializeComponent();
    }

    public LineItemLinkDialog(List<AddDrawingRequest> items)
        : this()
    {
        __dataSet = items;
        __view = new List<AddDrawingRequest>(items);
    }

    public LineItemLinkDialog(List<LineItemFullDetails> items)
        : this()
    {
        __fullDataSet = items;
        __fullView = new List<LineItemFullDetails>(items);
        __isUsingFullDetails = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (__isUsingFullDetails)
        {
            gridValues.ItemsSource = __fullView;
            return;
        }


        gridValues.ItemsSource = __view;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
        var txt = (sender as TextBox).Text;

        if (__isUsingFullDetails)
        {
            // Filters from the full set and not from the previous view, so deleting characters
            // widens the results again.
            __fullView = new List<LineItemFullDetails>(__fullDataSet.Where(p => p.IsMatch(txt)));
            gridValues.ItemsSource = __fullView;
            return;
        }

        __view = new List<AddDrawingRequest>(__dataSet.Where(p => p.IsMatch(txt)));

        gridValues.ItemsSource = __view;
    }
}
