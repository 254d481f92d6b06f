/*
 * Names five kinds of form control, numbered zero to four in declared order.
 */
using System.Collections.Generic;

namespace AsyncClient.DataTypes.Enums
{
    public enum ControlType
    {
        Text, Button, Edit, Check, List
    }
}
