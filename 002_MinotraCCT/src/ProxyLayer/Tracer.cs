using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Builds trace text only; every method returns a string and none of them throws on a null
    /// argument except where noted.
    /// </summary>
    static internal class Tracer
    {
        // Prevent very large responses
        private const int MaxCollectionContentsLength = 500;

        /// <summary>
        /// Generate string output in tracefiles for objects in the Minotra.CCT.WCF namespace.
        /// </summary>
        /// <param name="obj">WCF object to trace</param>
        /// <returns>string representation</returns>
        static internal string PrintWCFObject(object obj)
        {
            // Capabilities, state and description print without the "TypeName=" prefix used for
            // other WCF objects.
            if (obj is CCTResourceCapabilities)
                return ((CCTResourceCapabilities)obj).ToString();

            if (obj is CCTResourceState)
                return ((CCTResourceState)obj).ToString();

            if (obj is CCTResourceDescription)
                return ((CCTResourceDescription)obj).ToString();

            // Fallback for any other WCF type; obj must be non-null, which PrintObject guarantees
            // before calling here.
            return string.Format("{0}={1}", obj.GetType().Name, obj.ToString());
        }

        /// <summary>
        /// Generate string output in tracefiles for objects in the Minotra.CCT namespace.
        /// </summary>
        /// <param name="obj">CCT object to trace</param>
        /// <returns>string representation</returns>
        static internal string PrintCCTObject(object obj)
        {

            // AttachedData and UserUserInfo get short fixed labels instead of their full type
            // names.
            if (obj is AttachedData)
                return string.Format("AttachedData=[{0}]", ((AttachedData)obj).ToString());

            if (obj is UserUserInfo)
                return string.Format("UUI={0}", ((UserUserInfo)obj).ToString());

            // Otherwise trace it in the same manner as any other object
            return string.Format("{0}={1}", obj.GetType().Name, obj.ToString());
        }

        /// <summary>
        /// Generate string output in tracefiles for any method parameter of any type.
        /// This method targets specific objects and collections, and resorts to the native object ToString()
        /// for unrecognized types
        /// </summary>
        /// <param name="obj">Object to trace (parameter)</param>
        /// <returns>string representation</returns>
        static internal string PrintObject(object obj)
        {
            // Null must be handled first, because every later branch calls GetType() or ToString()
            // on obj.
            if (obj == null)
                return "<null>";

            // Shortcut all of the strings/value type interrogation by just invoking ToString() on any non-reference type
            if (obj.GetType().IsValueType)
                return obj.ToString();

            // All remaining objects are reference types -- single objects, or well-known collection types

            // Custom handling for objects we can detail:
            if (obj is string)
            {
                // Strings are reference types, so they reach this point rather than the value-type
                // shortcut above.
                string tracestring = (string)obj;

                // Short strings are returned complete, but long ones are truncated
                if (tracestring.Length <= 50)
                    return "\"" + tracestring + "\"";

                // For a string of 120 chars this prints the first 50 quoted, then "...(120 total
                // chars)".
                return string.Format("\"{0}\"...({1} total chars)", tracestring.Substring(0, 50), tracestring.Length);
            }

            /////////////
            // Indexed collections
            if (obj is List<string>)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string element in (List<string>)obj)
                {
                    // The limit is checked before appending, so the text can run past 500 by one
                    // element; a 600-char first element is printed whole.
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    if (element == null)
                        sb.Append("<null>");
                    else
                        sb.Append("\"" + element + "\"");
                }
                // The count in brackets is always the full list size, even when the contents were
                // cut off with "...".
                return string.Format("List<string>[{0}]=[{1}]", ((List<string>)obj).Count, sb.ToString());
            }

            if (obj is List<CCTResourceDescription>)
            {
                // don't print every resource, just a descriptive count
                List<CCTResourceDescription> resourceList = (List<CCTResourceDescription>)obj;
                if (resourceList.Count == 0)
                    return "<none>";
                else if (resourceList.Count == 1)
                    return "1 resource";
                else
                    return string.Format("{0} resources", resourceList.Count);
            }

            // Same truncation rules as List<string>, but the label uses the array Length.
            if (obj is string[])
            {
                StringBuilder sb = new StringBuilder();
                foreach (string element in (string[])obj)
                {
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    if (element == null)
                        sb.Append("<null>");
                    else
                        sb.Append("\"" + element + "\"");
                }
                return string.Format("string[{0}]=[{1}]", ((string[])obj).Length, sb.ToString());
            }

            if (obj is List<CCTIntrinsic>)
            {
                StringBuilder sb = new StringBuilder();
                foreach (CCTIntrinsic element in (List<CCTIntrinsic>)obj)
                {
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    // Elements are not null-checked here; a null entry would throw from
                    // ToString().
                    sb.Append(element.ToString());
                }
                return string.Format("List<CCTIntrinsic>[{0}]=[{1}]", ((List<CCTIntrinsic>)obj).Count, sb.ToString());
            }

            if (obj is System.Collections.Generic.List<int>)
            {
                StringBuilder sb = new StringBuilder();
                foreach (int element in (List<int>)obj)
                {
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    sb.Append(element.ToString());
                }
                return string.Format("List<int>[{0}]=[{1}]", ((List<int>)obj).Count, sb.ToString());
            }

            // A null CCTCode element would throw here as well.
            if (obj is List<CCTCode>)
            {
                StringBuilder sb = new StringBuilder();
                foreach (CCTCode element in (List<CCTCode>)obj)
                {
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    sb.Append(element.ToString());
                }
                return string.Format("List<CCTCode>[{0}]=[{1}]", ((List<CCTCode>)obj).Count, sb.ToString());
            }

            // Contact Center Codes are key/value pairs, and should print as such.
            if (obj is List<ContactCenterCode>)
            {
                StringBuilder sb = new StringBuilder();
                foreach (ContactCenterCode element in (List<ContactCenterCode>)obj)
                {
                    int position = sb.Length;
                    // This object will print long, so the max length
                    // is set higher than the default in the PrintObject() method
                    if (position >= 1000)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    sb.Append(element.ToString());
                }
                return string.Format("List<ContactCenterCode>[{0}]=[{1}]", ((List<ContactCenterCode>)obj).Count, sb.ToString());
            }

            /////////////
            // Untyped collections
            if (obj is System.Collections.ArrayList)
            {
                StringBuilder sb = new StringBuilder();
                foreach (Object element in (ArrayList)obj)
                {
                    int position = sb.Length;
                    if (position >= MaxCollectionContentsLength)
                    {
                        sb.Append("...");
                        break;
                    }
                    if (position > 0)
                        sb.Append(", ");

                    // Nested ArrayLists recurse without a depth limit; each level has its own
                    // 500-char budget.
                    sb.Append(PrintObject(element));  // recursive call for each individual contained object.
                }
                return string.Format("ArrayList[{0}]=[{1}]", ((ArrayList)obj).Count, sb.ToString());
            }

            /////////////
            // Print as type-specific objects and methods for the Minotra.CCT namespace
            string nsn = obj.GetType().Namespace;

            // Consolidate these namespace checks in Tracer so all Tracing logic is performed in the same place
            if (nsn.Equals("Minotra.CCT"))
                return PrintCCTObject(obj);

            // Namespace matching is exact, so types in sub-namespaces such as
            // Minotra.CCT.ProxyLayer fall through to the default format.
            if (nsn.Equals("Minotra.CCT.WCF"))
                return PrintWCFObject(obj);

            // Default behavior (unexpected types)
            return string.Format("{0}={1}", obj.GetType().Name, obj.ToString());
        }

        /// <summary>
        /// Formats a method call with its list of parameters for tracing.
        /// </summary>
        /// <param name="methodname">Name of the calling method</param>
        /// <param name="parms">Parameters passed to the calling method</param>
        /// <returns>string representation</returns>
        static internal string PrintMethodCall(string methodname, params object[] parms)
        {
            // Construct the trace output as:
            // MethodName(MethodParameter, MethodParameter2, MethodParameter3...)
            StringBuilder mc = new StringBuilder(methodname + "(");

            // The separator is written before every parameter except the first, so there is no
            // trailing comma.
            bool first = true;  // avoid leading commas
            foreach (Object o in parms)
            {
                if (!first)
                    mc.Append(", ");
                else
                    first = false;

                // A call with no parameters yields "Name()"; a null params array itself would
                // throw in the foreach.
                mc.Append(PrintObject(o));
            }

            mc.Append(")");

            return mc.ToString();
        }
    }
}
