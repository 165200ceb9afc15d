/*
 * Reads WMI through fault-tolerant helpers and formats values for display. Q runs a SELECT against
 * a namespace, defaulting to root\cimv2, and returns an empty list on any failure; Uno takes its
 * first result or null. Every typed getter goes through P, so a null object, a missing property or
 * a failed conversion becomes a neutral default instead of an exception: an empty string, 0,
 * false, an empty array or null. Fmt shortens raw strings into labels and drops placeholder text
 * such as "Default string" from identity fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Edith
{
    // ----- lecturas tolerantes: toda consulta WMI falla en silencio -----
    public static class Wmi
    {
        public static List<ManagementBaseObject> Q(string clase, string ns = null, string filtro = null)
        {
            var r = new List<ManagementBaseObject>();
            try
            {
                // Without a filter the query returns every instance of the class.
                var consulta = "SELECT * FROM " + clase + (filtro != null ? " WHERE " + filtro : "");
                using (var s = new ManagementObjectSearcher(ns ?? "root\\cimv2", consulta))
                {
                    // If enumeration throws partway, the objects already added are kept and
                    // returned.
                    foreach (ManagementBaseObject o in s.Get()) r.Add(o);
                }
            }
            catch { }
            return r;
        }

        public static ManagementBaseObject Uno(string clase, string ns = null, string filtro = null)
        {
            return Q(clase, ns, filtro).FirstOrDefault();
        }

        public static object P(ManagementBaseObject o, string nombre)
        {
            if (o == null) return null;
            // The indexer throws for an unknown property name; that case becomes null here, the
            // same as a real null value.
            try { return o[nombre]; } catch { return null; }
        }

        public static string S(ManagementBaseObject o, string nombre)
        {
            var v = P(o, nombre);
            return v == null ? "" : v.ToString().Trim();
        }

        public static long L(ManagementBaseObject o, string nombre)
        {
            var v = P(o, nombre);
            if (v == null) return 0;
            // A string such as "3.5" cannot convert to Int64, throws, and yields 0.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        public static double D(ManagementBaseObject o, string nombre)
        {
            var v = P(o, nombre);
            if (v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        public static bool B(ManagementBaseObject o, string nombre)
        {
            var v = P(o, nombre);
            if (v == null) return false;
            try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { return false; }
        }

        public static bool Existe(ManagementBaseObject o, string nombre) { return P(o, nombre) != null; }

        public static int[] Enteros(ManagementBaseObject o, string nombre)
        {
            // A non-array value fails the cast and gives an empty array. Elements that fail
            // conversion are skipped, so the result can be shorter than the source.
            var v = P(o, nombre) as Array;
            var r = new List<int>();
            if (v == null) return r.ToArray();
            foreach (var x in v)
            {
                try { r.Add(Convert.ToInt32(x, CultureInfo.InvariantCulture)); } catch { }
            }
            return r.ToArray();
        }

        public static DateTime? Fecha(ManagementBaseObject o, string nombre)
        {
            var v = S(o, nombre);
            // Strings shorter than the 14-digit date-and-time prefix are treated as absent before
            // parsing is attempted.
            if (v.Length < 14) return null;
            try { return ManagementDateTimeConverter.ToDateTime(v); } catch { return null; }
        }
    }

    // ----- formateo -----
    public static class Fmt
    {
        public static string GHz(double mhz)
        {
            // Zero or negative input returns null rather than "0 GHz". For example, 2400 gives
            // "2.40 GHz" in a culture that uses a dot.
            return mhz > 0 ? (mhz / 1000).ToString("N2") + " GHz" : null;
        }

        public static string SiNo(bool v) { return v ? "Sí" : "No"; }

        public static string Corto(string v)
        {
            if (v == null) return "";
            // Keeps the text before the first double space, then the text before " (". For
            // example, "Realtek Audio (Generic)" becomes "Realtek Audio".
            var s = v.Split(new[] { "  " }, StringSplitOptions.None)[0];
            s = s.Split(new[] { " (" }, StringSplitOptions.None)[0];
            return s.Trim();
        }

        public static string Limpiar(string v)
        {
            var t = (v ?? "").Trim().TrimEnd('.');
            // Trailing periods are trimmed first, so "Default string." still matches. The pattern
            // must match the whole value, so a longer name that merely contains "System Product
            // Name" is kept. All-zero strings are also dropped.
            if (Rx.Es(t, "^(System (Product Name|Serial Number|manufacturer|Version)|To be filled.*|Default string|O\\.?E\\.?M\\.?|0+|Not Applicable|None)$"))
                return null;
            return t.Length > 0 ? t : null;
        }

        public static string LimpiarModelo(string m)
        {
            if (string.IsNullOrEmpty(m)) return m;
            // Underscores become spaces, "ASUS Laptop" is removed, and whitespace runs collapse to
            // single spaces.
            var s = Rx.Rep(Rx.Rep(m.Replace('_', ' '), "\\bASUS\\s*Laptop\\b", ""), "\\s+", " ");
            // deduplicar palabras...
            var vistas = new HashSet<string>();
            var pal = new List<string>();
            foreach (var w in s.Trim().Split(' '))
            {
                // Duplicates are detected case-insensitively, and the first spelling seen is the
                // one kept.
                if (w.Length > 0 && vistas.Add(w.ToUpperInvariant())) pal.Add(w);
            }
            // ...y prefijos ("K57" + "K57CA" -> "K57CA")
            var limpio = pal.Where(w => w.Length >= 5 ||
                !pal.Any(p => p != w && p.Length > w.Length && p.ToUpperInvariant().StartsWith(w.ToUpperInvariant())));
            // Only words shorter than 5 characters are dropped when a longer word starts with
            // them. So "K57 K57CA" becomes "K57CA", but "X540L X540LA" keeps both words.
            return string.Join(" ", limpio).Trim();
        }
    }
}
