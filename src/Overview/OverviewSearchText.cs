/*
 * Decides whether a search query matches one or more strings. The query is split into terms on
 * spaces, tabs, line breaks and the ideographic space, and every term must match at least one
 * value. A term matches when it occurs in the value regardless of case. Failing that, a term with
 * ASCII letters can match Han text by spelling out readings from PinyinTable.Readings, either
 * whole or by first letter, using a memoised backtracking walk.
 */
using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Overview;

static class OverviewSearchText
{
    static readonly char[] Blank=
        {' ','\t','\r','\n','\u3000'};
    /// <summary>
    /// A null query yields no terms.
    /// </summary>
    internal static string[] Terms(string query)=>
        (query??"").Split(Blank,StringSplitOptions.RemoveEmptyEntries);

    internal static bool Matches(string query,params string[] values)
    {
        var terms = Terms(query);
        // A query with no terms matches everything.
        return terms.Length==0||Array.TrueForAll(terms,term=>
            Array.Exists(values,value=>TermMatches(term,value)));
    }
    internal static bool MatchesText(string query,string text)=>
        Matches(query,text);

    internal static bool TermMatches(string term,string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        if (text.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0)
            return true;
        // The reading-based fallback runs only when the term has an ASCII letter and the text has
        // a character in the range 0x4E00 to 0x9FFF.
        if (!HasLatin(term)||!HasHan(text)) return false;
        string needle=term.ToLowerInvariant();
        // Holds (position, used) states that are already being tried or have failed, so each state
        // is explored only once.
        var dead=new HashSet<long>();
        for (int at=0;at<text.Length;at++)
            if (Follow(text,at,needle,0,dead)) return true;
        return false;
    }

    /// <summary>
    /// Returns whether the needle, from index used onward, can be matched starting at text index
    /// at. A match may end before the text ends.
    /// </summary>
    static bool Follow(string text,int at,string needle,int used,
        HashSet<long> dead)
    {
        if (used==needle.Length) return true;
        // Position goes in the high 32 bits and the used count in the low 32 bits. States with
        // used 0 are not recorded because the caller's loop starts each position only once.
        if (at>=text.Length||(used>0&&!dead.Add(((long)at<<32)|(uint)used))) return false;
        char actual=text[at],current=needle[used];
        var readings=PinyinTable.Readings(actual);
        if (readings.Length>0)
        {
            if (actual==current&&Follow(text,at+1,needle,used+1,dead))
                return true;
            foreach (string reading in readings)
            {
                // With a reading "abc": if the remaining needle is "ab", the prefix check returns
                // true at once. If it is "abcd", "abc" is consumed and "d" must match from the
                // next character.
                if (reading[0]!=current) continue;
                int left=needle.Length-used;
                if (left<=reading.Length&&string.CompareOrdinal(
                        reading,0,needle,used,left)==0) return true;
                if (left>reading.Length&&
                    string.CompareOrdinal(
                        reading,0,needle,used,reading.Length)==0&&
                    Follow(text,at+1,needle,used+reading.Length,dead))
                    return true;
                // Consumes only the first letter of the reading, so initials such as "x" for a
                // reading "xyz" also match.
                if (Follow(text,at+1,needle,used+1,dead)) return true;
            }
            return false;
        }
        if (char.ToLowerInvariant(actual)==current)
            return Follow(text,at+1,needle,used+1,dead);
        // Once matching has started, characters that are neither letters nor digits are skipped
        // without consuming the needle.
        return used>0&&!char.IsLetterOrDigit(actual)&&
               Follow(text,at+1,needle,used,dead);
    }

    static bool HasLatin(string value)
    {
        foreach (char c in value)
            if (c<128&&char.IsLetter(c)) return true;
        return false;
    }
    static bool HasHan(string value)
    {
        foreach (char c in value)
            if (c>=0x4E00&&c<=0x9FFF) return true;
        return false;
    }
}
