using System;
using System.Collections.Generic;
using System.Linq;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Words of a search query found in an item, by the part of the item they were found in
    /// </summary>
    public class HighlightedWords : IDataMarshal<mHighlightedWords>
    {
        public int ResultsFoundIn;
        public List<string> Body = new List<string>();
        public List<string> From = new List<string>();
        public List<string> To = new List<string>();
        public List<string> Subject = new List<string>();
        public List<string> Attach = new List<string>();
        public List<string> AttachName = new List<string>();
        public List<string> Properties = new List<string>();

        public bool MarshalObject(ref mHighlightedWords marshal)
        {
            marshal.results_found_in = ResultsFoundIn;
            marshal.found_in_body_count = Body.Count;
            marshal.found_in_body = MarshalHelper.SetStringList(Body);
            marshal.found_in_from_count = From.Count;
            marshal.found_in_from = MarshalHelper.SetStringList(From);
            marshal.found_in_to_count = To.Count;
            marshal.found_in_to = MarshalHelper.SetStringList(To);
            marshal.found_in_subject_count = Subject.Count;
            marshal.found_in_subject = MarshalHelper.SetStringList(Subject);
            marshal.found_in_attach_count = Attach.Count;
            marshal.found_in_attach = MarshalHelper.SetStringList(Attach);
            marshal.found_in_attach_name_count = AttachName.Count;
            marshal.found_in_attach_name = MarshalHelper.SetStringList(AttachName);
            marshal.found_in_properties_count = Properties.Count;
            marshal.found_in_properties = MarshalHelper.SetStringList(Properties);
            return true;
        }

        public bool UnmarshalObject(mHighlightedWords marshal)
        {
            ResultsFoundIn = marshal.results_found_in;
            Body = MarshalHelper.GetStringList(marshal.found_in_body, marshal.found_in_body_count);
            From = MarshalHelper.GetStringList(marshal.found_in_from, marshal.found_in_from_count);
            To = MarshalHelper.GetStringList(marshal.found_in_to, marshal.found_in_to_count);
            Subject = MarshalHelper.GetStringList(marshal.found_in_subject, marshal.found_in_subject_count);
            Attach = MarshalHelper.GetStringList(marshal.found_in_attach, marshal.found_in_attach_count);
            AttachName = MarshalHelper.GetStringList(marshal.found_in_attach_name, marshal.found_in_attach_name_count);
            Properties = MarshalHelper.GetStringList(marshal.found_in_properties, marshal.found_in_properties_count);
            return true;
        }

        public bool ReleaseObject(ref mHighlightedWords marshal)
        {
            MarshalHelper.FreeStringArray(marshal.found_in_body, marshal.found_in_body_count);
            MarshalHelper.FreeStringArray(marshal.found_in_from, marshal.found_in_from_count);
            MarshalHelper.FreeStringArray(marshal.found_in_to, marshal.found_in_to_count);
            MarshalHelper.FreeStringArray(marshal.found_in_subject, marshal.found_in_subject_count);
            MarshalHelper.FreeStringArray(marshal.found_in_attach, marshal.found_in_attach_count);
            MarshalHelper.FreeStringArray(marshal.found_in_attach_name, marshal.found_in_attach_name_count);
            MarshalHelper.FreeStringArray(marshal.found_in_properties, marshal.found_in_properties_count);
            return true;
        }

        public override bool Equals(object obj)
        {
            HighlightedWords cmp = obj as HighlightedWords;
            return cmp != null && ResultsFoundIn == cmp.ResultsFoundIn
                && Body.SequenceEqual(cmp.Body) && From.SequenceEqual(cmp.From)
                && To.SequenceEqual(cmp.To) && Subject.SequenceEqual(cmp.Subject)
                && Attach.SequenceEqual(cmp.Attach) && AttachName.SequenceEqual(cmp.AttachName)
                && Properties.SequenceEqual(cmp.Properties);
        }

        public override int GetHashCode()
        {
            return ResultsFoundIn ^ Body.Count;
        }
    }
}
