/*
 * Parses a newline-separated option string into the conflict, version and new-name settings that
 * the restore classes read; a later line for the same setting overrides an earlier one, and
 * settings not given keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;

namespace Pellara.Office365.SharePoint.Protect.Restore
{
    /// <summary>
    /// Option for recover one list and list item.
    /// </summary>
    public class RestoreOption
    {
        private static readonly Char[] _split = "\n".ToCharArray();
        private static readonly Char[] _optionNameValueSplit = ":".ToCharArray();

        private static readonly String _optionNameConflict = "ConflictOption:";
        private static readonly String _optionNameRestoreVersion = "RestoreVersion:";
        private static readonly String _optionNameNewName = "RestoreWithNewName:";

        /// <summary>
        /// Values accepted after "ConflictOption:"; matching is exact and case-sensitive, and
        /// "replace" maps to OverWrite.
        /// </summary>
        private static readonly Dictionary<string, RestoreConflictOption> _conflictDic = new Dictionary<string, RestoreConflictOption>()
        {
          {"append", RestoreConflictOption.Append}, {"replace", RestoreConflictOption.OverWrite}, {"skip", RestoreConflictOption.Skip}
        };

        /// <summary>
        /// These keys are the same strings as the list keys built for each file in
        /// RestoreListItemFile.
        /// </summary>
        private static readonly Dictionary<string, RestoreVersionOption> _versionOptionDic = new Dictionary<string, RestoreVersionOption>()
        {
        {"all", RestoreVersionOption.All}, {"latest", RestoreVersionOption.Latest}, {"latestmajor", RestoreVersionOption.LatestMajor}
        };


        public RestoreConflictOption ConflictOption { set; get; }
        public RestoreVersionOption VersionOption { set; get; }

        public bool RestoreWithNewName { set; get; }

        /// <summary>
        /// Parse option from option string.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public static RestoreOption GetFromString(string options)
        {
            // Blank lines are dropped; each line is classified by containing an option name
            // anywhere, and removing that name leaves the value, so "ConflictOption:skip" gives
            // "skip".
            string[] allOptions = options.Split(_split, StringSplitOptions.RemoveEmptyEntries);
            var option = new RestoreOption();
            var optionCount = 0;

            foreach (var o in allOptions)
            {
                if (o.IndexOf(_optionNameConflict) >= 0)
                {
                    try
                    {
                        // An unknown value, including one with stray spaces, falls back to Append
                        // with a warning instead of failing.
                        option.ConflictOption = _conflictDic[o.Replace(_optionNameConflict, string.Empty)];
                    }
                    catch (Exception)
                    {
                        option.ConflictOption = RestoreConflictOption.Append;
                        LogFactory.LogInstance.WriteWarning("Parse ConflictOption exception, use default Append");
                    }
                }
                else if (o.IndexOf(_optionNameRestoreVersion) >= 0)
                {
                    try
                    {
                        option.VersionOption = _versionOptionDic[o.Replace(_optionNameRestoreVersion, string.Empty)];
                    }
                    catch (Exception)
                    {
                        option.VersionOption = RestoreVersionOption.All;
                        LogFactory.LogInstance.WriteWarning("Parse VersionOption exception, use default All");
                    }
                }
                else if (o.IndexOf(_optionNameNewName) >= 0)
                {
                    // Convert.ToBoolean accepts true or false in any case; other text throws
                    // FormatException, which is not caught here.
                    option.RestoreWithNewName = Convert.ToBoolean(o.Replace(_optionNameNewName, string.Empty));
                }
                else
                {
                    // A line that names no known option rejects the whole string.
                    throw new NotSupportedException();
                }
                ++optionCount;
            }

            // A string with no non-empty lines is rejected.
            if (optionCount < 1)
                throw new NotSupportedException("Option count not right.");

            return option;
        }
    }

}
