using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace FENVALIN.Lib
{
    /// <summary>
    /// Runs work on a document inside its lock and a transaction of its own. The work commits the
    /// transaction itself; one it leaves uncommitted is rolled back when the transaction is
    /// disposed. A failure is logged under the given name and passed on to the caller.
    /// </summary>
    public static class CadTransactionExtensions
    {
        public static T LockAndDoTransaction<T>(this Document doc, string logName, Func<Transaction, T> work)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    return work(tr);
                }
                catch (Exception ex)
                {
                    DebugAQDLogging.Instance.Log($"{logName}: {ex}");
                    throw;
                }
            }
        }

        public static void LockAndDoTransaction(this Document doc, string logName, Action<Transaction> work)
        {
            doc.LockAndDoTransaction(logName, tr => { work(tr); return true; });
        }

        /// <summary>
        /// Same as LockAndDoTransaction with an open-close transaction, for reads that must not
        /// stack on the transactions already open.
        /// </summary>
        public static T LockAndDoOpenCloseTransaction<T>(this Document doc, string logName, Func<OpenCloseTransaction, T> work)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                try
                {
                    return work(tr);
                }
                catch (Exception ex)
                {
                    DebugAQDLogging.Instance.Log($"{logName}: {ex}");
                    throw;
                }
            }
        }
    }
}
