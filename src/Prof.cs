/*
 * Gathers named timing samples in memory and, on Dump, writes the count, average and maximum for
 * each key to the file named by NA_PROFILE. When that variable is not set, On is false and both
 * Add and Dump do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Tempi di esecuzione raccolti solo se la variabile NA_PROFILE indica il file di uscita.</summary>
static class Prof {
    public static void Add(string k, double ms) {
        if (!On) return;
        List<double> list;
        // The first sample for a key creates its list, so no list is ever empty and Average and
        // Max below cannot fail.
        if (!D.TryGetValue(k, out list)) D[k] = list = new List<double>();
        list.Add(ms);
    }

    public static void Dump() {
        if (!On) return;
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, List<double>> kv in D)
            sb.AppendLine(kv.Key + " n=" + kv.Value.Count + " avg=" + kv.Value.Average().ToString("0.0") + " max=" + kv.Value.Max().ToString("0.0"));
        // One line per key; samples 2 and 4 give "k n=2 avg=3.0 max=4.0".
        File.WriteAllText(Environment.GetEnvironmentVariable("NA_PROFILE"), sb.ToString());
    }

    public static Dictionary<string, List<double>> D = new Dictionary<string, List<double>>();
    public static bool On = Environment.GetEnvironmentVariable("NA_PROFILE") != null;
}
