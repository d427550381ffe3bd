/*
 * Parses a marking code into the tag values it carries and returns them as an MKData whose fields
 * start as empty strings. It tells three input shapes apart. A code starting with "###" holds only
 * "|||"-separated tag segments. A code with "###" later on and also "|||" holds the raw code
 * before its last "###", followed by tag segments. Anything else is taken whole as tag 2000. Each
 * value found is logged.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions {
    static class GetMarkingDataExtension {
        /// <summary>
        /// markingCode must not be null, because StartsWith is called on it first. An empty string
        /// falls to the last branch and leaves every tag empty.
        /// </summary>
        public static MKData GetMarkingData(string markingCode)
        {
            var mkdata = new MKData { 
                tag2000 = "", 
                tag2108 = "", 
                tag1023 = "", 
                tag1262 = "", 
                tag1263 = "",
                tag1264 = "", 
                tag1265 = "" 
            };

            // Example: "###2000:ABC|||1262:030" gives tag2000 "ABC" and tag1262 "030", and the
            // other tags stay empty.
            if (markingCode.StartsWith("###"))
            {
                PluginContext.Log.Info("Marking Code Type 2: " + markingCode);
                var arrIgnore = new List<string> { "###" };

                var spliter = new string[] { "|||" };
                // Drops the leading "###" before splitting. StringSplitOptions.None keeps empty
                // segments, which match no tag and change nothing.
                var markingCodeData = markingCode.Substring(3).Split(spliter, System.StringSplitOptions.None);
                foreach (var markingCodeParam in markingCodeData)
                {
                    var ignoreParam = false;
                    foreach (var ignore in arrIgnore)
                    {
                        // The pattern "###" has no regex metacharacters, so this is a plain
                        // substring test, and any segment that still holds "###" is skipped whole.
                        if (Regex.Match(markingCodeParam, ignore).Success)
                        {
                            ignoreParam = true;
                            PluginContext.Log.Info("Skip Data in GTIN: [" + markingCodeParam + "]");
                        }
                    }

                    if (!ignoreParam)
                    {
                        // Contains finds the tag anywhere in the segment, but Substring(5) drops
                        // exactly five characters, so the tag and colon must open the segment:
                        // "2000:ABC" yields "ABC". The tag checks are independent, so a later
                        // segment with the same tag overwrites an earlier one.
                        if (markingCodeParam.Contains("2000:"))
                        {
                            mkdata.tag2000 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 2000: [" + mkdata.tag2000 + "]");
                        }

                        if (markingCodeParam.Contains("2108:"))
                        {
                            mkdata.tag2108 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 2108: [" + mkdata.tag2108 + "]");
                        }

                        if (markingCodeParam.Contains("1023:"))
                        {
                            mkdata.tag1023 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1023: [" + mkdata.tag1023 + "]");
                        }

                        if (markingCodeParam.Contains("1262:"))
                        {
                            mkdata.tag1262 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1262: [" + mkdata.tag1262 + "]");
                        }

                        if (markingCodeParam.Contains("1263:"))
                        {
                            mkdata.tag1263 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1253: [" + mkdata.tag1263 + "]");
                        }

                        if (markingCodeParam.Contains("1264:"))
                        {
                            mkdata.tag1264 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1264: [" + mkdata.tag1264 + "]");
                        }


                        if (markingCodeParam.Contains("1265:"))
                        {
                            mkdata.tag1265 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1265: [" + mkdata.tag1265 + "]");
                        }
                    }
                }
            }
            else if (markingCode.Contains("###") && markingCode.Contains("|||"))
            {
                // Reached when the code holds both "###" and "|||" but does not start with "###".
                PluginContext.Log.Info("Marking Code Type 3: " + markingCode);

                string tag2 = "";
                // LastIndexOf splits at the final "###", so any earlier "###" stays in tag2 as
                // part of the raw code. Example: "CODE###1262:030|||1263:05" gives tag2 "CODE" and
                // the segments "1262:030" and "1263:05".
                var tag2idx = markingCode.LastIndexOf("###");
                tag2 = markingCode.Substring(0, tag2idx);

                var arrIgnore = new List<string> { "###" };

                var spliter = new string[] { "|||" };
                var markingCodeData = markingCode.Substring((tag2idx + 3)).Split(spliter, System.StringSplitOptions.None);
                foreach (var markingCodeParam in markingCodeData)
                {
                    var ignoreParam = false;
                    foreach (var ignore in arrIgnore)
                    {
                        if (Regex.Match(markingCodeParam, ignore).Success)
                        {
                            ignoreParam = true;
                            PluginContext.Log.Info("Skip Data in GTIN: [" + markingCodeParam + "]");
                        }
                    }

                    if (!ignoreParam)
                    {
                        if (markingCodeParam.Contains("2000:"))
                        {
                            mkdata.tag2000 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 2000: [" + mkdata.tag2000 + "]");
                        }
                        else if (mkdata.tag2000 == "")
                        {
                            // A segment without a 2000 tag fills tag2000 with the raw code, but
                            // only while tag2000 is still empty. An explicit "2000:" segment later
                            // in the list overwrites it. In the example above, tag2000 becomes
                            // "CODE".
                            mkdata.tag2000 = tag2;
                            PluginContext.Log.Info("Tag 2000 = MarkingCode: [" + mkdata.tag2000 + "]");
                        }

                        if (markingCodeParam.Contains("2108:"))
                        {
                            mkdata.tag2108 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 2108: [" + mkdata.tag2108 + "]");
                        }

                        if (markingCodeParam.Contains("1023:"))
                        {
                            mkdata.tag1023 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1023: [" + mkdata.tag1023 + "]");
                        }

                        if (markingCodeParam.Contains("1262:"))
                        {
                            mkdata.tag1262 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1262: [" + mkdata.tag1262 + "]");
                        }

                        if (markingCodeParam.Contains("1263:"))
                        {
                            mkdata.tag1263 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1253: [" + mkdata.tag1263 + "]");
                        }

                        if (markingCodeParam.Contains("1264:"))
                        {
                            mkdata.tag1264 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1264: [" + mkdata.tag1264 + "]");
                        }


                        if (markingCodeParam.Contains("1265:"))
                        {
                            mkdata.tag1265 = markingCodeParam.Substring(5);
                            PluginContext.Log.Info("Tag 1265: [" + mkdata.tag1265 + "]");
                        }
                    }
                }
            }
            else
            {
                PluginContext.Log.Info("Marking Code Type 1: " + markingCode + " ");
                // The whole code, including a lone "###" or "|||", becomes tag 2000, and every
                // other tag stays empty.
                mkdata.tag2000 = markingCode;
            }

            return mkdata;
        }
        /// <summary>
        /// Holder for the parsed values. GetMarkingData sets every property to a string, never to
        /// null.
        /// </summary>
        public class MKData
        {
            public string tag2000 { get; set; }
            public string tag2108 { get; set; }
            public string tag1023 { get; set; }
            public string tag1262 { get; set; }
            public string tag1263 { get; set; }
            public string tag1264 { get; set; }
            public string tag1265 { get; set; }
        }
    }
}
