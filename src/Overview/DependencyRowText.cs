/*
 * Formats a dependency row label: the display name plus a smaller gray note holding the original
 * name and version, with lengths capped and angle brackets swapped for fullwidth forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace ModConfigEnhance.Overview {
    internal static class DependencyRowText {
        internal static string Escape(string value)=>value.Replace("<","＜").Replace(">","＞").Replace('\r',' ').Replace('\n',' ');
        /// <summary>
        /// Limits count text elements, and the cut keeps limit-1 of them before the ellipsis:
        /// "abcdef" with limit 3 becomes "ab…".
        /// </summary>
        internal static string Short(string value,int limit){value=value.Replace('\r',' ').Replace('\n',' ');int[] units=StringInfo.ParseCombiningCharacters(value);return units.Length>limit?value.Substring(0,units[limit-1])+"…":value;}
        internal static string Name(string display,string original,string version,int nameLimit=32,int originalLimit=24){
            var meta=new List<string>();if(original.Length>0&&!ModNameLayout.Equivalent(display,original))meta.Add(Escape(Short(original,originalLimit)));
            if(version.Length>0)meta.Add(Escape(Short(version,24)));
            return Escape(Short(display,nameLimit))+(meta.Count==0?"":" <size=80%><color=#92998F>("+string.Join(", ",meta)+")</color></size>");}
        // Picks the longest name that fits the measured width; the original name is dropped
        // when even the shortest form does not fit.
        internal static string FitName(string display,string original,string version,float width,Func<string,float> measure){
            // The full 32-element name is tried first; otherwise a binary search over 1 to 32
            // keeps the longest fitting name, relying on measured width growing with the limit.
            int lo=1,hi=32;string safe=Name(display,original,version,hi,18);if(measure(safe)<=width)return safe;
            if(measure(Name(display,original,version,1,18))>width)original=display;
            safe=Name(display,original,version,1,18);
            while(lo<=hi){int mid=(lo+hi)/2;string candidate=Name(display,original,version,mid,18);
                if(measure(candidate)<=width){safe=candidate;lo=mid+1;}else hi=mid-1;}
            return safe;}
    }
}
