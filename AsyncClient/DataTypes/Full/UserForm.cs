/*
 * Describes a dialog form shown to the user: a dialog id, a role, a list of controls and a string
 * and a numeric parameter. MarshalObject copies the scalars and builds an unmanaged controls list
 * with its count through MarshalHelper. UnmarshalObject rebuilds Controls from that list and maps
 * a null string to "". ReleaseObject frees the controls block. Equals compares controls in order.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class UserForm : IDataMarshal<mUserForm>
    {
        public uint IdDialog;
        /// <summary>
        /// Holds one of the FormRoles values as a raw number.
        /// </summary>
        public uint FormRole;
        /// <summary>
        /// Values run 0, 1, 2 for info, warning and error.
        /// </summary>
        public enum FormRoles : uint
        {
            RoleInfo = 0,
            RoleWarning,
            RoleError
        }
        public List<Control> Controls;
        public string StringParam;
        public UInt64 NumParam;

        public UserForm()
        {
            Controls = new List<Control>();
            StringParam = "";
        }


        #region IDataMarshal<mUserForm> Members

        public bool MarshalObject(ref mUserForm marshal)
        {
            marshal.idDialog = IdDialog;
            // The role is copied as a plain uint, so values outside FormRoles pass through
            // unchanged.
            marshal.formRole = FormRole;
            marshal.stringParam = StringParam;
            marshal.numParam = NumParam;

            // The count is written next to the pointer so the receiver and ReleaseObject know the
            // list length.
            marshal.controlsCount = Controls.Count;
            marshal.controls =
                MarshalHelper.SetControlsList(
                    MarshalDataConvert.ToList(Controls));

            return true;
        }

        

        public bool UnmarshalObject(mUserForm marshal)
        {
            IdDialog = marshal.idDialog;
            FormRole = marshal.formRole;
            // A null stringParam becomes "", keeping StringParam non-null as the constructor sets
            // it.
            StringParam = marshal.stringParam != null ? marshal.stringParam : "";
            NumParam = marshal.numParam;

            List<mControl> ct =
                MarshalHelper.GetControlsList(
                    marshal.controls, marshal.controlsCount);

            // Controls is replaced by a new list rather than merged.
            Controls = MarshalDataConvert.ToList(ct);

            return true;
        }

        

        /// <summary>
        /// Frees the controls block only when the count is positive and the pointer is non-zero.
        /// </summary>
        public bool ReleaseObject(ref mUserForm marshal)
        {
            if (marshal.controlsCount > 0
                && marshal.controls != new IntPtr(0))
            {
                Marshal.FreeHGlobal(marshal.controls);
            }
            return true;
        }

        #endregion


        #region Equals Members
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            UserForm data = obj as UserForm;
            if (data == null)
            {
                return false;
            }

            // Scalars and the control count are checked before controls are compared pairwise by
            // index, so order matters.
            bool isEqual =
                IdDialog.Equals(data.IdDialog)
                && FormRole.Equals(data.FormRole)
                && StringParam == data.StringParam
                && NumParam.Equals(data.NumParam)
                && Controls.Count.Equals(data.Controls.Count);

            if (!isEqual)
            {
                return false;
            }

            for (int i = 0; i < Controls.Count; i++)
            {
                if (!Controls[i].Equals(data.Controls[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            return
                IdDialog.GetHashCode()
                ^ FormRole.GetHashCode()
                ^ Controls.GetHashCode()
                ^ StringParam.GetHashCode()
                ^ NumParam.GetHashCode();
        }
        #endregion
    }
}
