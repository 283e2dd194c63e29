/*
 * Holds permission-editing state: each item tracks its current and original Active flag, and an
 * edit counts as changed when new, renamed, redescribed or when any item is toggled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zenvitor.SystemAdmin
{
    sealed class PermissionItem
    {
        internal string Key,Parent="",Code="",Module="",Path="",Name,Search="";
        /// <summary>
        /// Ancestor keys compare without regard to letter case, so case variants count only once.
        /// </summary>
        internal HashSet<string> Ancestors=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal bool Active,Original;
        public override string ToString(){return Name;}
    }
    sealed class PermissionEdit
    {
        internal string Database,Name,Description,OriginalName,OriginalDescription;
        internal int ProfileId,Warehouse;
        internal bool IsNew;
        internal List<PermissionItem> Items;
        internal HashSet<string> OriginalKeys;
        internal bool Changed{get{return IsNew||Name!=OriginalName||Description!=OriginalDescription||Items.Any(x=>x.Active!=x.Original);}}
    }
}
