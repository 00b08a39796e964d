/*
 * Name-value pairs used as scenario configuration, with extension lookups over an array of them
 * that compare names exactly and case-sensitively.
 */
using System;

namespace Common
{
    public class NameValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public static class NameValueExtensions
    {
        public static bool ContainsKey(this NameValue[] configuration, string name)
        {
            return Array.Exists(configuration, nameValue => nameValue.Name == name);
        }

        public static string GetValue(this NameValue[] configuration, string name)
        {
            // Array.Find takes the first match, so with duplicate names the earliest wins, and an
            // absent name gives null.
            var found = Array.Find(configuration, nameValue => nameValue.Name == name);
            return found == null ? null : found.Value;
        }
    }
}
