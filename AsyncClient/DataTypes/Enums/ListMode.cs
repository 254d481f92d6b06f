/*
 * Three list modes numbered zero to two: none, whole list, or portion.
 */
using System.Collections.Generic;

namespace AsyncClient.DataTypes.Enums
{
    public enum ListMode
    {
        None,
        List,
        Portion
    }
}
