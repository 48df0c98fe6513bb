/*
 * Base for all drawing-stored data: the drawing it belongs to, a file name and a soft-delete flag,
 * with a Clone that copies these three into this object.
 */
using System;

using FENVALIN.Lib;

using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace FENVALIN.Serialization
{
    public abstract class DrawingDataBase
    {
        #region Public Properties

        public Guid BRANONODrawingId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Soft-delete flag; BRANONODictionary hides such values in ToList and drops them on Load.
        /// </summary>
        public bool IsDeleted { get; set; }
        #endregion

        #region Overriden
        /// <summary>
        /// Overridable implementation for cloning data
        /// </summary>
        /// <param name="copy"></param>
        /// <returns></returns>
        public virtual bool Clone(DrawingDataBase copy)
        {
            // A null copy throws a NullReferenceException here.
            this.BRANONODrawingId = copy.BRANONODrawingId;
            this.FileName = copy.FileName;
            this.IsDeleted = copy.IsDeleted;

            return true;
        }

        #endregion
    }
}
