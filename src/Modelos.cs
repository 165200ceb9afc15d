/*
 * Shared engine pieces: a report row type, a severity scale that normalizes and ranks level
 * strings, and regex helpers that always apply case-insensitive, culture-invariant matching and
 * treat null input as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Edith
{
    // ----- estructuras del motor -----
    public class Fila
    {
        public string Tab, Grupo, Prop, Val, Nivel, Clave;
    }

    // ----- escala de niveles -----
    public static class Niveles
    {
        public static string Valido(string n)
        {
            // Null or unknown levels collapse to "info", so callers can pass raw strings without
            // checking them first.
            return (n == "normal" || n == "ok" || n == "warn" || n == "bad" || n == "info") ? n : "info";
        }

        public static string Peor(IEnumerable<string> niveles)
        {
            // Ranks bad over warn over ok. "normal", "info" and unknown values all fall through to
            // "info". For example, {"ok","warn",null} gives "warn", and an empty sequence gives
            // "info".
            var ns = niveles.Where(x => x != null).ToList();
            foreach (var p in new[] { "bad", "warn", "ok" })
            {
                if (ns.Contains(p)) return p;
            }
            return "info";
        }
    }

    // ----- regex: siempre IgnoreCase + Culture Invariant -----
    public static class Rx
    {
        const RegexOptions Op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public static bool Es(string s, string patron) { return Regex.IsMatch(s ?? "", patron, Op); }

        public static bool M(string s, string patron, out Match m)
        {
            m = Regex.Match(s ?? "", patron, Op);
            return m.Success;
        }

        // con limite de tiempo; ante cualquier error devuelve false
        public static bool EsSeguro(string s, string patron)
        {
            // A match that runs past 100 ms and an invalid pattern both throw, and both become
            // false here, whereas Es lets such exceptions propagate.
            try { return Regex.IsMatch(s ?? "", patron, Op, TimeSpan.FromMilliseconds(100)); }
            catch { return false; }
        }

        public static string Rep(string s, string patron, string reemplazo) { return Regex.Replace(s ?? "", patron, reemplazo, Op); }
        public static string[] Split(string s, string patron) { return Regex.Split(s ?? "", patron, Op); }
    }
}
