/*
 * Splits a product marking code into fiscal tag values, recognising three layouts. A code starting
 * with "###" holds only "|||"-separated "tag:value" items. A code with "###" further in and at
 * least one "|||" holds a plain code before the last "###" and items after it. Anything else is
 * the plain code itself. Each item is matched against a fixed set of four-digit tag prefixes, and
 * the value after the prefix is stored in MKData; every step is logged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Extensions
{
    internal static class GetMarkingDataExtension
    {
        /// <summary>
        /// Holds the tag values taken from one marking code. GetMarkingData sets every field to an
        /// empty string first, so a tag that does not appear in the code reads as empty, never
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


        /// <summary>
        /// A null markingCode throws on the first StartsWith call; callers must pass a string.
        /// </summary>
        public static MKData GetMarkingData(string markingCode)
        {
            var result = new MKData { tag2000 = "", tag2108 = "", tag1023 = "", tag1262 = "", tag1263 = "", tag1264 = "", tag1265 = "" };
            // Layout 2, which has no plain code part. Example: "###2000:ABC|||1262:030" becomes
            // "2000:ABC|||1262:030" once the first three characters are dropped, splits into
            // "2000:ABC" and "1262:030", and gives tag2000 "ABC" and tag1262 "030".
            if (markingCode.StartsWith("###"))
            {
                PluginContext.Log.Info("Marking Code Type 2: " + markingCode);
                // The single pattern "###" has no regex metacharacters, so an item is skipped
                // exactly when it still contains a literal "###" after the split.
                var skip_fields = new List<string> { "###" };
                // StringSplitOptions.None keeps empty items, such as those left by a trailing
                // "|||". They match no prefix and change nothing.
                foreach (var item in (markingCode.Substring(3)).Split(new string[] { "|||" }, StringSplitOptions.None))
                {
                    var flag_skip_item = false;
                    foreach (var skip_field in skip_fields)
                    {
                        if (Regex.Match(item, skip_field).Success)
                        {
                            flag_skip_item = true;
                            PluginContext.Log.Info("Skip Data in GTIN: [" + item + "]");
                        }
                    }
                    if (!flag_skip_item)
                    {
                        // Contains looks for the prefix anywhere in the item, but Substring(5)
                        // always drops the first five characters. The value comes out right only
                        // when the item starts with its "NNNN:" prefix.
                        if (item.Contains("2000:"))
                        {
                            result.tag2000 = item.Substring(5);
                            PluginContext.Log.Info("Tag 2000: [" + result.tag2000 + "]");
                        }
                        if (item.Contains("2108:"))
                        {
                            result.tag2108 = item.Substring(5);
                            PluginContext.Log.Info("Tag 2108: [" + result.tag2108 + "]");
                        }
                        if (item.Contains("1023:"))
                        {
                            result.tag1023 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1023: [" + result.tag1023 + "]");
                        }
                        if (item.Contains("1262:"))
                        {
                            result.tag1262 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1262: [" + result.tag1262 + "]");
                        }

                        if (item.Contains("1263:"))
                        {
                            result.tag1263 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1263: [" + result.tag1263 + "]");
                        }

                        if (item.Contains("1264:"))
                        {
                            result.tag1264 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1264: [" + result.tag1264 + "]");
                        }

                        if (item.Contains("1265:"))
                        {
                            result.tag1265 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1265: [" + result.tag1265 + "]");
                        }
                    }
                }
            }
            else if (markingCode.Contains("###") && markingCode.Contains("|||"))
            {
                PluginContext.Log.Info("Marking Code Type 3: " + markingCode);
                var split_markingCode = "";
                // LastIndexOf takes the last "###", so a plain code that itself contains "###"
                // stays whole in split_markingCode.
                var codeLength = markingCode.LastIndexOf("###");
                split_markingCode = markingCode.Substring(0, codeLength);
                var skip_fields = new List<string> { "###" };
                // Example: "CODE###2108:0|||1023:1" gives split_markingCode "CODE" and the items
                // "2108:0" and "1023:1".
                foreach (var item in (markingCode.Substring(codeLength + 3)).Split(new string[] { "|||" }, StringSplitOptions.None))
                {
                    var flag_skip_item = false;
                    foreach (var skip_field in skip_fields)
                    {
                        if (Regex.Match(item, skip_field).Success)
                        {
                            flag_skip_item = true;
                            PluginContext.Log.Info("Skip Data in GTIN: [" + item + "]");
                        }
                    }
                    if (!flag_skip_item)
                    {
                        // An item carrying "2000:" sets tag2000 from that item; any other item sets
                        // it to the plain code part only while it is still empty. In the example
                        // above, tag2000 becomes "CODE", tag2108 becomes "0" and tag1023 becomes "1".
                        if (item.Contains("2000:"))
                        {
                            result.tag2000 = item.Substring(5);
                            PluginContext.Log.Info("Tag 2000: [" + result.tag2000 + "]");
                        }
                        else if (result.tag2000 == "")
                        {
                            result.tag2000 = split_markingCode;
                            PluginContext.Log.Info("Tag 2000 = MarkingCode: [" + result.tag2000 + "]");
                        }
                        if (item.Contains("2108:"))
                        {
                            result.tag2108 = item.Substring(5);
                            PluginContext.Log.Info("Tag 2108: [" + result.tag2108 + "]");
                        }
                        if (item.Contains("1023:"))
                        {
                            result.tag1023 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1023: [" + result.tag1023 + "]");
                        }
                        if (item.Contains("1262:"))
                        {
                            result.tag1262 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1262: [" + result.tag1262 + "]");
                        }

                        if (item.Contains("1263:"))
                        {
                            result.tag1263 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1263: [" + result.tag1263 + "]");
                        }

                        if (item.Contains("1264:"))
                        {
                            result.tag1264 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1264: [" + result.tag1264 + "]");
                        }

                        if (item.Contains("1265:"))
                        {
                            result.tag1265 = item.Substring(5);
                            PluginContext.Log.Info("Tag 1265: [" + result.tag1265 + "]");
                        }
                    }
                }
            }
            else
            {
                // Layout 1: the whole input becomes tag2000 and every other tag stays empty.
                PluginContext.Log.Info("Marking Code Type 1: " + markingCode + " ");
                result.tag2000 = markingCode;
            }
            return result;
        }
    }

}
