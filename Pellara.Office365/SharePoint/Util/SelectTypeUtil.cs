/*
 * GetSelectTypeResult keeps whichever of the two SelectType values has the larger underlying
 * integer, so argument order does not matter.
 */
using System;
using System.Linq;

namespace Pellara.Office365.SharePoint.Util
{
    public static class SelectTypeUtil
    {
        public static SelectType GetSelectTypeResult(this SelectType oldSelectType, SelectType newSelectType)
        {
            return (SelectType)Math.Max((int)oldSelectType, (int)newSelectType);
        }
    }
}
