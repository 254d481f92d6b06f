using System.Collections.Generic;
using AsyncClient.DataTypes.Full;

namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>
    /// Turns lists of client objects into lists of native structs and back
    /// </summary>
    public static class MarshalDataConvert
    {
        private static List<TSimple> ToSimple<TFull, TSimple>(List<TFull> list)
            where TFull : IDataMarshal<TSimple> where TSimple : new()
        {
            List<TSimple> ret = new List<TSimple>();
            foreach (TFull item in list)
            {
                TSimple simple = new TSimple();
                item.MarshalObject(ref simple);
                ret.Add(simple);
            }
            return ret;
        }

        private static List<TFull> ToFull<TFull, TSimple>(List<TSimple> list)
            where TFull : IDataMarshal<TSimple>, new()
        {
            List<TFull> ret = new List<TFull>();
            foreach (TSimple simple in list)
            {
                TFull item = new TFull();
                item.UnmarshalObject(simple);
                ret.Add(item);
            }
            return ret;
        }

        public static List<mObjID> ToList(List<ObjId> list) { return ToSimple<ObjId, mObjID>(list); }
        public static List<ObjId> ToList(List<mObjID> list) { return ToFull<ObjId, mObjID>(list); }
        public static List<mNodeInfo> ToList(List<NodeInfo> list) { return ToSimple<NodeInfo, mNodeInfo>(list); }
        public static List<NodeInfo> ToList(List<mNodeInfo> list) { return ToFull<NodeInfo, mNodeInfo>(list); }
        public static List<mField> ToList(List<Field> list) { return ToSimple<Field, mField>(list); }
        public static List<Field> ToList(List<mField> list) { return ToFull<Field, mField>(list); }
        public static List<mSimpleField> ToList(List<SimpleField> list) { return ToSimple<SimpleField, mSimpleField>(list); }
        public static List<SimpleField> ToList(List<mSimpleField> list) { return ToFull<SimpleField, mSimpleField>(list); }
        public static List<mFileInfo> ToList(List<FileInfo> list) { return ToSimple<FileInfo, mFileInfo>(list); }
        public static List<FileInfo> ToList(List<mFileInfo> list) { return ToFull<FileInfo, mFileInfo>(list); }
        public static List<mData> ToList(List<Data> list) { return ToSimple<Data, mData>(list); }
        public static List<Data> ToList(List<mData> list) { return ToFull<Data, mData>(list); }
        public static List<mFindField> ToList(List<FindField> list) { return ToSimple<FindField, mFindField>(list); }
        public static List<FindField> ToList(List<mFindField> list) { return ToFull<FindField, mFindField>(list); }
        public static List<mControl> ToList(List<Control> list) { return ToSimple<Control, mControl>(list); }
        public static List<Control> ToList(List<mControl> list) { return ToFull<Control, mControl>(list); }
        public static List<mReportRow> ToList(List<ReportRow> list) { return ToSimple<ReportRow, mReportRow>(list); }
        public static List<ReportRow> ToList(List<mReportRow> list) { return ToFull<ReportRow, mReportRow>(list); }
        public static List<mSqlSearchCriterions> ToList(List<SqlSearchCriterion> list) { return ToSimple<SqlSearchCriterion, mSqlSearchCriterions>(list); }
    }
}
