/*
 * Represents one row of the height editor, which is either a single block reference or a synthetic
 * group row standing for several blocks. Its flags decide visibility, expander and background
 * state. ZValue and ZValueString hold the editable height, and ZValueString also accepts
 * feet-and-inch text. Setting ZValue raises ZValueChanged so the owning datasource can sync
 * groups, while SetZValue updates silently for that sync.
 */
using FENVALIN.Data;

using Autodesk.AutoCAD.Geometry;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FENVALIN.UI
{
	public class ZAxisEditorDataRow : INotifyPropertyChanged
	{
		bool __isGroupedLineItem;
		bool __isPartOfGroup;
		bool __isCollapsed;
		bool __isFirstOfGroup;
		double? __originalZValue;
		Point3d __location;
		public event EventHandler<EventArgs> ZValueChanged;
		void OnZValueChanged() => ZValueChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// True for any collapsed group or member, false for an expanded member, and null for lone
		/// rows and expanded group rows.
		/// </summary>
		public bool? GroupColorBackGround => IsCollapsed ? true : (bool?)(IsPartOfGroup ? false : null);
		public bool IsGroupedLineitem { get => __isGroupedLineItem; set { __isGroupedLineItem = value; OnPropertyChanged("IsGroupedLineItem"); } }
		public bool IsPartOfGroup { get => __isPartOfGroup; set { __isPartOfGroup = value; OnPropertyChanged("IsPartOfGroup"); } }
		public bool IsFirstOfGroup { get => __isFirstOfGroup; set { __isFirstOfGroup = value; OnPropertyChanged("IsFirstOfGroup"); OnPropertyChanged("ExpanderState"); } }
		public bool IsCollapsed
		{
			get => __isCollapsed;
			set
			{
				// Lone rows ignore collapse requests but still refresh ExpanderState.
				if (IsPartOfGroup || IsGroupedLineitem)
				{
					__isCollapsed = value;
					OnPropertyChanged("IsCollapsed");
				}
				OnPropertyChanged("ExpanderState");
			}
		}

		public bool? ExpanderState
		{
			// True marks the first member of a group, false marks the group row, and null marks
			// all others; the setter discards writes.
			get => IsFirstOfGroup ? true : (bool?)(IsGroupedLineitem ? false : null);
			set { }
		}

		/// <summary>
		/// Lone rows always show; a group row shows while collapsed and its members show while
		/// expanded, so only one side of a group is listed at a time.
		/// </summary>
		public bool IsVisible => (!IsPartOfGroup && !IsGroupedLineitem) ? true : IsCollapsed == IsGroupedLineitem;

		/// <summary>
		/// Group rows never count as changed, and a cleared value counts as unchanged, so only real
		/// heights that differ from the load-time value are reported.
		/// </summary>
		public bool IsChanged => IsGroupedLineitem ? false : (ZValue.HasValue ? __originalZValue != ZValue : false);
		long __blockHandle = -1;
		public long BlockHandle => __blockHandle;
		Guid __productPKey = Guid.Empty;
		public Guid ProductPKey => __productPKey;
		public double? OriginalZValue => __originalZValue;
		string __mfr = string.Empty;
		string __model = string.Empty;
		string __itemNumber = string.Empty;
		#region Editable Fields
		public string Mfr { get => __mfr ?? ""; set { } }
		public string Model { get => __model ?? ""; set { } }
		public string ItemNumber { get => __itemNumber ?? ""; set { } }
		public string Location { get => IsGroupedLineitem ? "multiple" : __location.X.ToString("#.##") + " x " + __location.Y.ToString("#.##"); set { } }
		double? __zValue;
		public double? ZValue
		{
			get => __zValue; 
			set
			{
				__zValue = value;
				OnPropertyChanged("ZValue");
				OnPropertyChanged("ZValueString");
				OnZValueChanged();
			}
		}
		public string ZValueString
		{
			// A null value reads "multiple" on a group row, "unchanged" on a member and blank on a
			// lone row.
			get => ZValue.HasValue ? ZValue.Value.ToString("0.##") : (IsGroupedLineitem ? "multiple" : IsPartOfGroup ? "unchanged" : "");
			set
			{
				// Plain numbers are taken as they are, so "0" sets zero.
				if (double.TryParse(value, out double newValDecimal))
				{
					ZValue = newValDecimal;
				}
				else
				{
					string valText = value ?? "";
					string feetText = "";
					string inchesText = "";
					// Feet-and-inch text: 5'6" splits at the apostrophe into feet "5" and inches
					// "6" once the double quote is blanked and trimmed, giving 5 + 6/12 = 5.5.
					if (valText.Contains('\''))
					{
						feetText = valText.Substring(0, valText.IndexOf('\''));
						inchesText = valText.Substring(valText.IndexOf('\'')).Remove(0, 1).Replace('\"', ' ').Trim();
					}
					else if (valText.Contains('\"'))
					{
						// Inches alone: 6" gives 6/12 = 0.5.
						inchesText = valText.Substring(0, valText.IndexOf('\"'));
					}
					double newVal = 0;
					if (double.TryParse(feetText, out double feet))
					{
						newVal = feet;
					}
					if (double.TryParse(inchesText, out double inches))
					{
						newVal += (inches / 12);
					}
					// A result of zero, including text that does not parse, clears the value
					// instead of setting zero.
					if (newVal != 0)
					{
						ZValue = newVal;
					}
					else
					{
						ZValue = null;
					}
				}
			}
		}
		#endregion

		List<string> __filterCompareStrings = new List<string>();

		public ZAxisEditorDataRow()
		{
		}

		public ZAxisEditorDataRow(long handle, BRANONOProjectData pd, BRANONOBlockData bd, double? currentHeight, bool isGroup, bool isPartOfGroup, Point3d location, string itemNumbers = null)
		{
			__blockHandle = handle;
			__isGroupedLineItem = isGroup;
			__isPartOfGroup = isPartOfGroup;
			__itemNumber = (isGroup && !string.IsNullOrWhiteSpace(itemNumbers)) ? itemNumbers : pd.LineItemNumber;
			__location = isGroup ? new Point3d(0, 0, currentHeight.GetValueOrDefault()) : location;
			__mfr = bd.Manufacturer;
			__model = bd.Model;
			__originalZValue = currentHeight;
			__productPKey = bd.ProductId ?? Guid.Empty;
			__zValue = currentHeight;
			// Group and member rows start collapsed, so at first only the group rows show.
			__isCollapsed = isGroup | isPartOfGroup;
			// Lowercased once here; IsMatch lowercases the query and looks for it as a substring
			// of any of these three.
			__filterCompareStrings.Add(Mfr.ToLower());
			__filterCompareStrings.Add(Model.ToLower());
			__filterCompareStrings.Add(ItemNumber.ToLower());
		}

		public bool IsMatch(string txt) => string.IsNullOrWhiteSpace(txt) || __filterCompareStrings.Any(p => p.Contains(txt.ToLower()));

		/// <summary>
		/// Updates the value and its bindings without raising ZValueChanged, so the datasource can
		/// sync rows without re-entering its handler.
		/// </summary>
		public void SetZValue(double? z)
		{
			__zValue = z;
			OnPropertyChanged("ZValue");
			OnPropertyChanged("ZValueString");
		}
		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string prop) =>
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		#endregion
	}
}
