/*
 * Typed form-region collections for the add-in. Indexing the top-level collection by an Explorer
 * or an Inspector asks the add-in for that window's form regions and casts the result to
 * WindowFormRegionCollection, so the cast fails if another type comes back. Both types only pass
 * their list to FormRegionCollectionBase.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn1
{
    [DebuggerNonUserCode]
    internal sealed class ThisFormRegionCollection : FormRegionCollectionBase
    {
        public ThisFormRegionCollection(IList<IFormRegion> list)
            : base(list)
        {
        }

        internal WindowFormRegionCollection this[Explorer explorer]
        {
            get
            {
                return (WindowFormRegionCollection)Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection));
            }
        }

        internal WindowFormRegionCollection this[Inspector inspector]
        {
            get
            {
                return (WindowFormRegionCollection)Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection));
            }
        }
    }

    [DebuggerNonUserCode]
    internal sealed class WindowFormRegionCollection : FormRegionCollectionBase
    {
        public WindowFormRegionCollection(IList<IFormRegion> list)
            : base(list)
        {
        }
    }
}
