using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Pre-send language gate for the user's own text.
    /// </summary>
    internal static class ProfanityFilter
    {
        // Lexical tokens, matched case-insensitively. Separators are handled
        // by the tokenizer below.
        static readonly HashSet<string> _blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Turkish
            "amk","amına","amina","amcık","amcik","amını","amini",
            "sik","siktir","siker","sikerim","sikim","sikicem","siktim","siktiğim","siktigim","siktiğimin","siktigimin",
            "oç","oc",
            "orospu","orospusu","orospunun","orospuçocuğu","oğrospu","oıurospu","oğurospu",
            "ibne","ipne","ibneler",
            "piç","piçler","picler",
            "göt","götveren","gotveren","göt","götünü",
            "sıçtım","sictim","sıçayım","sicayim",
            "yarrak","yarak","yarrağı",
            "şerefsiz","serefsiz",
            "puşt","pust",
            "salak","gerizekalı","gerizekali","aptal",
            // English
            "fuck","fucks","fucking","fucker","fucked","fck","fckin",
            "shit","shitty","shits","bullshit",
            "bitch","bitches","bitching",
            "dick","dicks","dickhead",
            "cunt","cunts",
            "asshole","asshat","arsehole",
            "bastard","bastards",
            "whore","whores","slut","sluts",
            "motherfucker","motherfuckers","mf",
            "twat","wanker"
        };

        // Splits text into bare lexical words: any run of non-word characters
        // is a separator, so whole words are matched rather than substrings.
        static readonly Regex _tokenSplitter = new Regex(@"\W+", RegexOptions.Compiled);

        /// <summary>Pre-send gate for the user's own text.</summary>
        public static (bool Blocked, string Matched) Check(string text)
        {
            // Null, empty and whitespace-only text is never blocked, and Matched is null whenever
            // nothing is blocked.
            if (string.IsNullOrWhiteSpace(text)) return (false, null);

            // \W is Unicode-aware in .NET, so Turkish letters such as ş and ı stay inside words.
            // Only whole tokens match: "amk" is blocked, but "amkx" and "s h i t" are not.
            string[] tokens = _tokenSplitter.Split(text);
            foreach (string tok in tokens)
            {
                if (string.IsNullOrEmpty(tok)) continue;
                // The first blocked token found is returned as it was written in the text, not as
                // stored in the list.
                if (_blocked.Contains(tok)) return (true, tok);
            }
            return (false, null);
        }

        /// <summary>Heuristic only — Turkish-specific letters. NOT a language ID.</summary>
        public static bool IsLikelyTurkish(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                switch (c)
                {
                    case 'ç': case 'Ç':
                    case 'ğ': case 'Ğ':
                    // Lowercase 'i' and uppercase 'I' are shared with English and would give false
                    // hits, so only the dotless ı and the dotted İ are listed.
                    case 'ı':
                    case 'İ':
                    case 'ö': case 'Ö':
                    case 'ş': case 'Ş':
                    case 'ü': case 'Ü':
                        return true;
                }
            }
            return false;
        }

        /// <summary>Short, tool-free refusal line in the language the text itself suggests.</summary>
        public static string RefusalMessage(string userText)
        {
            // Text without any of these letters gets the English line, including Turkish typed
            // without special characters.
            return IsLikelyTurkish(userText)
                ? "Lütfen profesyonel bir dil kullanın. Bu mesajla devam edemem."
                : "Please keep the conversation professional. I can't continue with that.";
        }
    }
}
