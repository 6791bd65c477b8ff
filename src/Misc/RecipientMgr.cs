using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAddIn1.Misc
{
    class RecipData
    {
        public string NonMembers { get; }
        public int NonMemberCount { get;  }
        public bool Ignore { get;  }
        public int TotalCount { get;  }

        public RecipData( string nonMembers, int nonMemberCount, bool ignore, int totalCount )
        {
            NonMembers = nonMembers;
            NonMemberCount = nonMemberCount;
            Ignore = ignore;
            TotalCount = totalCount;
        }
    }

    public class RecipientMgr
    {
        List<string> _lst = new List<string>();

        /// <summary>
        /// Returns false when the list has the same count and every stored entry is in it,
        /// regardless of order. Otherwise stores a copy and returns true. Because only counts are
        /// compared for duplicates, [a,a,b] against [a,b,b] counts as unchanged.
        /// </summary>
        public bool Changed( List<string> lst)
        {
            if( _lst.Count == lst.Count && _lst.All(lst.Contains))
            {
                return false;
            }
            _lst.Clear();
            _lst.AddRange(lst);
            return true;
        }

        public void Clear()
        {
            _lst.Clear();
        }
    }
}
