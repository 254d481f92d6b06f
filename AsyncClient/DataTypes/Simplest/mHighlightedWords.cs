/*
 * Native summary of search hits: a count of where results were found, then seven count-and-pointer
 * pairs, one per searched area (body, from, to, subject, attachment, attachment name, properties).
 * Each count comes before its pointer, and the sequential layout keeps that order for the native
 * side.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mHighlightedWords
    {
        public Int32 results_found_in;
        //body
        public Int32 found_in_body_count;
        public IntPtr found_in_body;
        //findField.from
        public Int32 found_in_from_count;
        public IntPtr found_in_from;
        //findField.to
        public Int32 found_in_to_count;
        public IntPtr found_in_to;
        //findField.subject
        public Int32 found_in_subject_count;
        public IntPtr found_in_subject;
        //findField.attach
        public Int32 found_in_attach_count;
        public IntPtr found_in_attach;
        //findField.attachName
        public Int32 found_in_attach_name_count;
        public IntPtr found_in_attach_name;
        //findField.properties
        public Int32 found_in_properties_count;
        public IntPtr found_in_properties;
    };
}
