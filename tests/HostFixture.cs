using System;
using System.IO;
using System.Linq;
using MovingPlatform;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the plugin once per test run through the example host, as the game keeps its state for the whole
/// process; every test then works in its own part of the world.
/// </summary>
public class HostFixture
{
    public ExampleHost Host { get; }

    public HostFixture()
    {
        Host = ExampleHost.Start(Path.Combine(Path.GetTempPath(), "mp-tests-" + Guid.NewGuid().ToString("N")));
        Host.Frames(200);
    }

    public string Run(string command) => Host.Run(command);

    public void Wait(float seconds) => Host.Run(FormattableString.Invariant($"wait {seconds}"));

    public void Goto(Vector3 p) => Host.Run(FormattableString.Invariant($"goto {p.x} {p.y} {p.z}"));

    /// <summary>Places a pad from 3 m south of <paramref name="at"/> and returns it.</summary>
    public PadBehaviour Place(Vector3 at)
    {
        Goto(at + new Vector3(0f, 0f, -3f));
        Host.Run(FormattableString.Invariant($"place {at.x} {at.y} {at.z}"));
        return PadBehaviour.All.Last();
    }

    /// <summary>Looks at the pad's south rim and presses E on it.</summary>
    public string OpenPanel(PadBehaviour pad)
    {
        Vector3 p = pad.transform.position;
        Goto(p + new Vector3(0f, 0f, -3f));
        string hover = Host.Run(FormattableString.Invariant($"look {p.x + 0.5f} {p.y + 0.05f} {p.z - 0.95f}"));
        Host.Run("use");
        return hover;
    }

    /// <summary>Gives the pad a pair name through its edit panel and saves with Enter.</summary>
    public void Name(PadBehaviour pad, string name)
    {
        OpenPanel(pad);
        Host.Run("type " + name);
        Host.Run("key Return");
    }

    /// <summary>Places two pads <paramref name="apart"/> m apart along X, both named <paramref name="name"/>.</summary>
    public (PadBehaviour a, PadBehaviour b, PlateBehaviour plate) Pair(Vector3 at, string name, float apart = 12f)
    {
        PadBehaviour a = Place(at), b = Place(at + new Vector3(apart, 0f, 0f));
        Name(a, name);
        Name(b, name);
        Wait(0.6f);
        return (a, b, PadRegistry.GetPlateForPad(a));
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
