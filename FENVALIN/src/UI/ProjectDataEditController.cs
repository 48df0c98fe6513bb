/*
 * Lets the user edit the display description stored for each product in a drawing's data. Init
 * keeps the drawing data, settings, project line items, document and transaction, adds or
 * refreshes a description entry per product, saves, snapshots the serialized data and copies the
 * entries into TagDataSource for binding. Save writes the edited descriptions back into the
 * matching entries and saves the drawing data, while Revert reloads the snapshot. Init must run
 * first, because Save and Revert use the document, transaction and snapshot it stores.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Shared.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using FENVALIN.Data;
using FENVALIN.Settings;

namespace FENVALIN.UI
{
    public class ProjectDataEditController
    {

        Document __doc = null;
        Transaction __tr = null;
        List<LineItemFullDetails> __projectDetails = null;
        /// <summary>
        /// Serialized drawing data captured in Init after the entries were refreshed and saved;
        /// Revert reloads it.
        /// </summary>
        byte[] __originalData = null;

        public bool IsInitialized = false;
        public List<TagDescriptionDataWrapper> TagDataSource = new List<TagDescriptionDataWrapper>();

        public BRANONODrawingData DrawingData { get; private set; }
        public BRANONODrawingSettings Settings { get; private set; }

        public void Init(
            BRANONODrawingData data,
            BRANONODrawingSettings settings,
            List<Shared.Cad.LineItemFullDetails> projectDetails,
            Document doc,
            Transaction tr)
        {
            DrawingData = data;
            this.Settings = settings;
            __projectDetails = projectDetails;

            __doc = doc;
            __tr = tr;

            CreateProductDescriptionDictionary();

			// Saving before GetBytes puts the entries just created into the snapshot, so Revert
			// returns to this refreshed state.
			DrawingData.Save(doc, tr, false);

            __originalData = DrawingData.GetBytes();

            // One wrapper per stored entry, keeping its key so Save can match edits back to the
            // entry.
            TagDataSource = DrawingData.ProductDescriptionDictionary.ReadOnlyDictionary.Select(p =>
            {
                return new TagDescriptionDataWrapper(
                    p.Key,
                    p.Value.ItemNumbers,
                    p.Value.Mfr,
                    p.Value.Model,
                    p.Value.Category,
                    p.Value.Spec,
                    p.Value.DisplayDescription);
            }).ToList();

            IsInitialized = true;
        }

        /// <summary>
        /// Creates a dictionary of the products in the drawing that need a description.  Access using the product pKey to get a 
        /// ProductDescriptionData object.
        /// </summary>
        public void CreateProductDescriptionDictionary()
        {
            Dictionary<Guid, List<string>> itemNoDict = new Dictionary<Guid, List<string>>();

            // Exclude accessories
            foreach (var p in __projectDetails.Where(p => p.ProdPkey != null || (p.IsAccessory == false)))
            {
                Guid key;
                string itemNo;

                // Line items sharing a product key fold into one entry; without one, the
                // sub-line-item id is the key, with Guid.Empty when that is null too.
                if (p.ProdPkey == null)
                    key = p.SubLineItemId ?? Guid.Empty;
                else
                    key = p.ProdPkey ?? Guid.Empty;

                // An accessory with line item number 12 is stored as "12(*)".
                itemNo = p.LineItemNumber + (p.IsAccessory == true ? "(*)" : "");

                // Store the item numbers in the dictionary
                if (itemNoDict.ContainsKey(key))
                    itemNoDict[key].Add(itemNo);
                else
                    itemNoDict.Add(key, new List<string>() { itemNo });

                // Create the product entry (only if it doesn't already exist)
                if (!DrawingData.ProductDescriptionDictionary.HasKey(key))
                {
                    // A new entry starts with its display description equal to the category; an
                    // existing entry keeps its stored, possibly edited, description.
                    BRANONOProductDescriptionData desc = new BRANONOProductDescriptionData()
                    {
                        BRANONODrawingId = DrawingData.BRANONODrawingId,
                        Category = p.Category,
                        DisplayDescription = p.Category,
                        FileName = DrawingData.FileName,
                        ItemNumbers = "",  // This will be set below.
                        Key = key,
                        Mfr = p.Manufacturer,
                        Model = p.Model,
                        Spec = p.Spec
                    };

                    DrawingData.ProductDescriptionDictionary.SetValue(__doc, key, desc, __tr);

                }
            }


            // Update the item numbers
            foreach (var p in itemNoDict)
            {
                // Item numbers are rebuilt on every call and replace the stored list, e.g. items
                // 3, 5 and accessory 12 give "3,5,12(*)".
                var item = DrawingData.ProductDescriptionDictionary[p.Key];

                    item.ItemNumbers = string.Join(",", p.Value);
                    DrawingData.ProductDescriptionDictionary.SetValue(__doc, p.Key, item, __tr);

            }

        }

        public void Save()
        {
            foreach (var item in TagDataSource)
            {
                // Access the dictionary from the drawing data
                var productDescData = DrawingData.ProductDescriptionDictionary.GetOrDefault(item.Key, null);

                if (productDescData != null)
                {
                    productDescData.DisplayDescription = item.Description;
                    DrawingData.ProductDescriptionDictionary.SetValue(__doc, item.Key, productDescData, __tr);
                }
            }

            DrawingData?.Save(__doc, __tr, false);

        }

        public void Revert()
        {
            // Only the in-memory data is reloaded from the snapshot; nothing is saved to the
            // drawing here.
            DrawingData?.FromBytes(__originalData);
        }
    }
}
