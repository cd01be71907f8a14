/*
 * Maps dependency depth to a rich-text color; the blend toward the floor is 0 at depth 0, 0.5 at
 * depth 2 and 0.92 at the cap of 32.
 */
using System;
namespace ModConfigEnhance.Overview {
    internal static class DependencyDepthStyle {
        // Deeper dependency levels fade toward a softer ink.
        internal static string Ink(int depth){int d=Math.Max(0,Math.Min(32,depth));
            double blend=d<=2?d/(d+2d):0.5+(d-2)*0.014;
            string Mix(int value,int floor)=>((int)Math.Round(value+(floor-value)*blend)).ToString("X2");
            return "#"+Mix(238,132)+Mix(232,140)+Mix(206,140);}
        internal static string Wrap(string text,int depth)=>"<color="+Ink(depth)+">"+text+"</color>";
    }
}
