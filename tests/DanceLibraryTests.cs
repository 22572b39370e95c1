/*
 * Checks how DanceLibrary reads dances.bin: both record layouts, the fall-back to the built-in
 * clip, Dances.Allowed matching and lazy music loading. Lib writes a library file into a fresh
 * folder, and each test loads it and inspects Clips, Get and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DistractionGrenade;
using UnityEngine;
using Xunit;

public class DanceLibraryTests
{
    // Writes <temp>/dances.bin: clips as (key, name, loop, frames, channels, flags), cut short by `cut` bytes.
    internal static string Lib(string magic, int cut, params (string k, string n, float loop, int f, int ch, int flags)[] clips)
    {
        // Layout: four ASCII magic bytes, an int32 count, then for each clip two
        // ushort-length-prefixed UTF-8 strings, then float loop, int32 fps 30, int32 frames and
        // int32 channels. DNC2 adds an int32 flags field, followed by frames×channels floats. Each
        // float is key length + i×0.5, so tests can predict any sample.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes(magic));
        w.Write(clips.Length);
        foreach (var c in clips)
        {
            foreach (string s in new[] { c.k, c.n }) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
            w.Write(c.loop); w.Write(30); w.Write(c.f); w.Write(c.ch);
            if (magic == "DNC2") w.Write(c.flags);
            for (int i = 0; i < c.f * c.ch; i++) w.Write(c.k.Length + i * 0.5f);
        }
        // A new GUID folder for each call keeps one load from seeing another test's file.
        string dir = Path.Combine(Path.GetTempPath(), "dg-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // cut drops that many bytes from the end of the file.
        File.WriteAllBytes(Path.Combine(dir, "dances.bin"), ms.ToArray()[..(int)(ms.Length - cut)]);
        return dir;
    }

    // Job 7: DNC1/DNC2 records read, a clip too short skipped without shifting the next; damaged tail or bad header -> built-in only.
    [Fact]
    public void LoadsBothFormatsSkipsShortClipsAndFallsBackToBuiltin()
    {
        Start.Plugin();
        // "short" has a single frame and is dropped, yet "ccc" after it still reads correctly.
        DanceLibrary.Load(Lib("DNC1", 0, ("a", "Alpha", 2f, 3, 21, 0), ("short", "Short", 2f, 1, 21, 0), ("ccc", "Gamma", 1.5f, 2, 22, 0)));
        Assert.Equal(new[] { "a", "ccc" }, DanceLibrary.Clips.Select(c => c.Key));
        DanceClip g = DanceLibrary.Get(1);
        Assert.Equal(("Gamma", 1.5f, 2, 22), (g.Name, g.Loop, g.FrameCount, g.Channels));
        // For "ccc" with 22 channels, frame 1 channel 1 is flat index 23, so the value is 3 +
        // 23×0.5 = 14.5.
        Assert.Equal(3f + 23 * 0.5f, g.Ch(1, 1));

        // "x", with a 0.05 s loop, is expected to be dropped; flags 1 comes back as Detach.
        DanceLibrary.Load(Lib("DNC2", 0, ("x", "X", 0.05f, 4, 21, 1), ("yy", "Y", 1f, 2, 21, 1), ("z", "Z", 1f, 2, 21, 0)));
        Assert.Equal(new[] { ("yy", true), ("z", false) }, DanceLibrary.Clips.Select(c => (c.Key, c.Detach)));
        // Get(0) is now "yy": index 1×21 + 20 = 41, so the value is 2 + 20.5 = 22.5.
        Assert.Equal(2f + 41 * 0.5f, DanceLibrary.Get(0).Ch(1, 20));

        // Cutting 60 bytes removes all 26 bytes of "b" and 34 bytes of "a"'s frames. DNC3 is an
        // unknown magic. Either file leaves the library empty.
        foreach (string dir in new[] { Lib("DNC2", 60, ("a", "A", 1f, 2, 21, 0), ("b", "B", 1f, 0, 21, 0)), Lib("DNC3", 0, ("a", "A", 1f, 2, 21, 0)) })
        {
            DanceLibrary.Load(dir);
            Assert.Equal(0, DanceLibrary.Count);
            // With no clips, both -1 and 0 return the 55-frame built-in, and PickRandom gives -1.
            foreach (int id in new[] { -1, 0 })
            {
                DanceClip b = DanceLibrary.Get(id);
                Assert.Equal(("builtin", "Distraction", 55, 21, 55 * 21), (b.Key, b.Name, b.FrameCount, b.Channels, b.Frames.Length));
            }
            Assert.Equal(-1, DanceLibrary.PickRandom());
        }
        // The log builds up across loads, so exactly two read failures means one for each bad
        // file.
        Assert.Equal(2, Start.Log.Split('\n').Count(l => l.Contains("Could not read the dance library")));
    }

    // Job 7: Dances.Allowed by key or name (exact before partial), partial names, repeats dropped, nothing matched -> all with a warning.
    [Fact]
    public void AllowedMatchesKeysNamesAndFallsBackToAll()
    {
        Start.Plugin();
        DanceLibrary.Load(Lib("DNC2", 0, ("fever", "Disco Fever", 1f, 2, 21, 0), ("disco", "Disco", 1f, 2, 21, 0),
            ("superfreak", "Super Freak", 1f, 2, 21, 0), ("robot", "The Robot", 1f, 2, 21, 0)));
        (string set, int[] want)[] cases =
        {
            ("robot, Super_Freak!", new[] { 3, 2 }), ("disco", new[] { 1 }), ("FEVER,freak", new[] { 0, 2 }),
            ("rob,robot,The Robot", new[] { 3 }), ("ALL", new[] { 0, 1, 2, 3 }),
        };
        // Results follow the order of the setting, not library order. An exact key ("disco") wins
        // over a partial name ("Disco Fever"). "Super_Freak!" still finds "Super Freak", and
        // repeats collapse to one entry.
        foreach (var c in cases)
        {
            Plugin.AllowedDances.Value = c.set;
            Assert.Equal(c.want, DanceLibrary.Allowed());
        }
        Assert.DoesNotContain("matched nothing", Start.Log);
        // When no entry matches, all four clips are allowed and a warning is logged.
        Plugin.AllowedDances.Value = "tango, , waltz";
        Assert.Equal(new[] { 0, 1, 2, 3 }, DanceLibrary.Allowed());
        Assert.Contains("Dances.Allowed matched nothing", Start.Log);
    }

    // Job 7: a dance's music loads from dances/<Key>.ogg when first needed; a missing file logs and leaves it null.
    [Fact]
    public void MusicLoadsOnFirstNeedOrLogsMissingFile()
    {
        Start.Plugin();
        // "floss" comes from the library that Start.Plugin loads; its Music stays null until it is
        // prefetched.
        int id = DanceLibrary.IndexOf("floss");
        DanceClip clip = DanceLibrary.Get(id);
        Assert.True(id >= 0 && clip.Music == null);
        DanceLibrary.Prefetch(id);
        EngineLoop.Run(0.2f);
        Assert.Equal("Dance floss", clip.Music?.name);
        Assert.True(clip.Music.samples > 0);

        // No ogg exists for key "mute", so Music stays null and the log names the clip by its
        // Name.
        DanceLibrary.Load(Lib("DNC1", 0, ("mute", "Mute", 1f, 2, 21, 0)));
        DanceLibrary.Prefetch(0);
        EngineLoop.Run(0.2f);
        Assert.Null(DanceLibrary.Get(0).Music);
        Assert.Contains("No music for dance \"Mute\"", Start.Log);
    }
}
