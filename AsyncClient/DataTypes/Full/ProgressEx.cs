using System.Runtime.InteropServices;
using System.Collections.Generic;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Row of extended progress report
    /// </summary>
    public class ReportRow : IDataMarshal<mReportRow>
    {
        /// <summary>
        /// Description and Number are the only row fields copied to and from mReportRow, and the
        /// only ones compared by Equals.
        /// </summary>
        public string Description;
        public uint Number;

        /// <summary>
        /// path to xml description helper
        /// </summary>
        public string XmlPath;

        /// <summary>
        /// Initialize a new instance of the @ReportRow class.
        /// </summary>
        public ReportRow()
        {
            // Description starts empty; GetHashCode calls Description.GetHashCode, so a new row
            // can be hashed.
            Description = "";
        }

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mReportRow marshal)
        {
            marshal.description = Description;
            marshal.number = Number;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mReportRow marshal)
        {
            Description = marshal.description;
            Number = marshal.number;

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mReportRow marshal)
        {
            // Nothing is freed here; this always returns true.
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            ReportRow cmp = obj as ReportRow;
            if (cmp == null) return false;

            // Equal only when both Description and Number match.
            return Description == cmp.Description
                   && Number == cmp.Number;
        }

        public override int GetHashCode()
        {
            return Description.GetHashCode()
                    ^ Number.GetHashCode();
        }
    }

    /// <summary>
    /// Extended progress report struct
    /// </summary>
    public class ProgressEx : IDataMarshal<mProgressEx>
    {
        /// <summary>
        /// Action in string format
        /// </summary>
        public string Action;

        /// <summary>
        /// Percent of progress
        /// </summary>
        public byte Percent;

        /// <summary>
        /// Type of progress
        /// </summary>
        public uint Type;

        /// <summary>
        /// extended info about progress
        /// </summary>
        public uint K;

        /// <summary>
        /// extended report info
        /// </summary>
        public List<ReportRow> Report;

        /// <summary>
        /// Speed of read in kb/s
        /// </summary>
        public uint ReadAverage;

        /// <summary>
        /// Initialize a new instance of the @ProgressEx class.
        /// </summary>
        public ProgressEx()
        {
            // Report is created here so the marshal code can read Count without a null check.
            Report = new List<ReportRow>();
            Action = "";
        }

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mProgressEx marshal)
        {
            marshal.action = Action;
            marshal.percent = Percent;
            marshal.type = Type;
            marshal.k = K;
            marshal.readAverage = ReadAverage;

            // The count is written next to the pointer; GetReportList reads back exactly reportLen
            // rows. An empty list writes 0.
            marshal.reportLen = Report.Count;
            // marshal.report owns the block returned by SetReportList until ReleaseObject frees
            // it.
            marshal.report = MarshalHelper.SetReportList(
                MarshalDataConvert.ToList(Report));

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mProgressEx marshal)
        {
            Action = marshal.action ?? "";
            Percent = marshal.percent;
            Type = marshal.type;
            K = marshal.k;
            ReadAverage = marshal.readAverage;

            // Reads reportLen rows back from native memory. Report is replaced by a new list, not
            // appended to.
            List<mReportRow> data = MarshalHelper.GetReportList(marshal.report,
                marshal.reportLen);
            Report = MarshalDataConvert.ToList(data);

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mProgressEx marshal)
        {
            // The block is freed only when the length is positive and the pointer is non-zero, so
            // an empty or never-filled struct frees nothing. Only the array block itself is freed.
            if (marshal.reportLen > 0
                && marshal.report != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.report);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            ProgressEx cmp = obj as ProgressEx;
            if (cmp == null) return false;

            // The counts are compared first so the loop below can index cmp.Report without going
            // out of range.
            bool same = Action == cmp.Action
                        && Percent == cmp.Percent
                        && Type == cmp.Type
                        && K == cmp.K
                        && ReadAverage == cmp.ReadAverage
                        && Report.Count == cmp.Report.Count;

            if (!same) return false;

            // Rows are compared by position, so the same rows in a different order are not equal.
            for (int i = 0; i < Report.Count; i++)
                if (!Report[i].Equals(cmp.Report[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            return Action.GetHashCode()
                    ^ Percent.GetHashCode()
                    ^ Type.GetHashCode()
                    ^ ReadAverage.GetHashCode()
                    ^ Report.GetHashCode();
        }
    }
}
