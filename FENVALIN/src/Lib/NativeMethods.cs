/*
 * Reads an entity's DXF data from native AutoCAD code for a given ObjectId. GetName turns the
 * ObjectId into an AdsName by calling the same native export through several differently numbered
 * acdb DLLs. The two reading helpers pass that name to acdbEntGet, wrap the native result buffer
 * chain it returns in a managed ResultBuffer, and walk its TypedValue entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;

namespace FENVALIN.Lib
{
        internal static class NativeMethods
        {

                [DllImport("accore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "acdbEntGet")]
                public static extern System.IntPtr acdbEntGet(AdsName objName);

                [DllImport("accore.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "acdbEntGetX")]
                public static extern System.IntPtr acdbEntGetX(AdsName objName, IntPtr app);
                /// <summary>
                /// These four imports differ only in the DLL they name, so whichever DLL can be
                /// loaded by the running process is the one that resolves.
                /// </summary>
                [DllImport("acdb20.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acdbGetAdsName@@YA?AW4ErrorStatus@Acad@@AEAY01_JVAcDbObjectId@@@Z")]
                extern static ErrorStatus acdbGetAdsName16(out AdsName objName, ObjectId id);

                [DllImport("acdb21.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acdbGetAdsName@@YA?AW4ErrorStatus@Acad@@AEAY01_JVAcDbObjectId@@@Z")]
                extern static ErrorStatus acdbGetAdsName17(out AdsName objName, ObjectId id);

                [DllImport("acdb22.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acdbGetAdsName@@YA?AW4ErrorStatus@Acad@@AEAY01_JVAcDbObjectId@@@Z")]
                extern static ErrorStatus acdbGetAdsName18(out AdsName objName, ObjectId id);

                [DllImport("acdb23.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acdbGetAdsName@@YA?AW4ErrorStatus@Acad@@AEAY01_JVAcDbObjectId@@@Z")]
                extern static ErrorStatus acdbGetAdsName19(out AdsName objName, ObjectId id);

                public static ErrorStatus GetName(out AdsName objName, ObjectId id)
                {
                        // Keeps this value only when every import throws; in that case it is
                        // returned together with a zeroed name.
                        ErrorStatus es = ErrorStatus.NotImplementedYet;
                        // Tries acdb23 first and then falls back to acdb22, acdb21 and acdb20.
                        // Each bare catch treats any exception, such as a DLL or entry point that
                        // cannot be loaded, as the signal to try the next import.
                        try { es = acdbGetAdsName19(out objName, id); } catch
                        {
                                try { es = acdbGetAdsName18(out objName, id); } catch
                                {
                                        try { es = acdbGetAdsName17(out objName, id); } catch
                                        {
                                                try { es = acdbGetAdsName16(out objName, id); } catch
                                                {
                                                        // The out parameter must be assigned on every path,
                                                        // so the last fallback sets both halves of the name
                                                        // to zero.
                                                        objName = new AdsName { name1 = 0, name2 = 0 };
                                                }
                                        }
                                }
                        }
                        return es;
                }

                public static List<object> acdbEntGetObjects(ObjectId id, short dxfcode)
                {
                        List<object> results = new List<object>();
                        AdsName ss;
                        NativeMethods.GetName(out ss, id);
                        ResultBuffer myBuffer = new ResultBuffer();
                        // acdbEntGet returns a pointer to a native resbuf chain. Passing true
                        // makes the ResultBuffer own that chain and free it when the buffer is
                        // disposed.
                        Interop.AttachUnmanagedObject(myBuffer, NativeMethods.acdbEntGet(ss), true);
                        foreach (TypedValue tv in myBuffer)
                        {
                                // Keeps the value of every entry whose group code equals dxfcode,
                                // in buffer order. For example, 8 collects the layer name.
                                // Repeated codes each add an entry, and a code that is absent
                                // yields an empty list.
                                if (tv.TypeCode == dxfcode)
                                {
                                        results.Add(tv.Value);
                                }
                        }
                        return results;
                }

                /// <summary>
                /// Returns the entity's whole DXF list in the order acdbEntGet produced it, with
                /// the same name lookup and buffer ownership as acdbEntGetObjects.
                /// </summary>
                public static List<TypedValue> acdbEntGetTypedVals(ObjectId id)
                {
                        List<TypedValue> tvlist = new List<TypedValue>();
                        AdsName ss;
                        NativeMethods.GetName(out ss, id);
                        ResultBuffer myBuffer = new ResultBuffer();
                        Interop.AttachUnmanagedObject(myBuffer, NativeMethods.acdbEntGet(ss), true);
                        foreach (TypedValue tv in myBuffer)
                        {
                                tvlist.Add(tv);
                        }
                        return tvlist;
                }
        }
}
