/*
 * Keeps the pairing tokens as a set in memory and mirrors them to paired.txt in the user's
 * application data folder. The constructor loads the trimmed non-empty lines. Add and RemoveAll
 * rewrite the whole file after each change, and read or write failures are swallowed, so the set
 * in memory stays as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The tokens handed to paired phones, one a line in the app's folder, so a phone stays paired
/// across runs.
/// </summary>
internal sealed class PairStore
{
    private readonly string file;
    private readonly HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);

    public PairStore()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tippdeck");
        Directory.CreateDirectory(dir);
        file = Path.Combine(dir, "paired.txt");
        try
        {
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length > 0) { tokens.Add(line.Trim()); }
                }
            }
        }
        catch { }
    }

    public bool Contains(string token)
    {
        return tokens.Contains(token);
    }

    public void Add(string token)
    {
        // Adding a token that is already there still rewrites the file.
        tokens.Add(token);
        Save();
    }

    public void RemoveAll()
    {
        tokens.Clear();
        Save();
    }

    private void Save()
    {
        try { File.WriteAllLines(file, tokens); } catch { }
    }
}
