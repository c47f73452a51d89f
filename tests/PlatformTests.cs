/*
 * Tests the pad, plate and panel rules at their edges, on the same shared host world as the job
 * tests, each at its own x offset along z 100. Board and RideOut are the shared moves: Board calls
 * the plate by standing 2.5 m off a pad and then steps onto it, and RideOut steps frames until the
 * rider is released, recording the plate's height range. The two comparers allow small float error
 * in the checks on heights and placed positions.
 */
using System.Linq;
using MovingPlatform;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on: pairing, boarding, riding, placing, editing.</summary>
[Collection("host")]
public class PlatformTests
{
    private readonly HostFixture _w;
    public PlatformTests(HostFixture fixture) => _w = fixture;

    /// <summary>
    /// While riding, the player's transform is parented to the plate, which is how these tests tell
    /// whether a ride is on.
    /// </summary>
    private static Transform Rider => Player.m_localPlayer.transform;

    /// <summary>Calls the plate to <paramref name="pad"/> and stands on it.</summary>
    private void Board(PlateBehaviour plate, PadBehaviour pad)
    {
        _w.Goto(pad.transform.position + new Vector3(0f, 0f, -2.5f));
        _w.Wait(0.3f);
        _w.Goto(plate.transform.position);
    }

    /// <summary>Runs frames until the ride ends; returns the frames and the plate's lowest and highest y.</summary>
    private (int frames, float low, float high) RideOut(PlateBehaviour plate)
    {
        float low = float.MaxValue, high = float.MinValue;
        int frames = 0;
        // Without this wait the rider may not be parented yet, and the loop would end at once with
        // zero frames.
        _w.Wait(0.2f);
        // The 1000-frame cap stops a stuck ride from hanging the test.
        while (Rider.parent != null && frames++ < 1000)
        {
            _w.Host.Frames(1);
            // A plate destroyed mid-ride ends the loop before its transform is read.
            if (plate == null) break;
            low = Mathf.Min(low, plate.transform.position.y);
            high = Mathf.Max(high, plate.transform.position.y);
        }
        return (frames, low, high);
    }

    [Fact]
    public void Registry_OnlyAPairOfTwoGetsAPlate()
    {
        var (a, b, plate) = _w.Pair(new Vector3(0f, 0f, 100f), "trio");
        // A third pad taking the name trio must remove the plate, since only a pair of exactly two
        // gets one.
        PadBehaviour c = _w.Place(new Vector3(0f, 0f, 110f));
        c.ApplyEdit("trio", 2f, "", "", 1, 0f, 0f, 0f, 0f, 0.04f, "");
        _w.Wait(0.1f);
        Assert.True(plate == null);
        _w.OpenPanel(c);
        // Four Backspaces clear the four letters of trio, so c leaves the group and a and b get a
        // plate again.
        for (int i = 0; i < 4; i++) _w.Run("key Backspace");
        _w.Run("key Return");
        _w.Wait(0.1f);
        Assert.NotNull(PadRegistry.GetPlateForPad(a));
        _w.OpenPanel(b);
        // Removing b leaves a alone, so after the wait it has no plate.
        _w.Run("remove");
        _w.Wait(0.6f);
        Assert.Null(PadRegistry.GetPlateForPad(a));
    }

    [Fact]
    public void Registry_RebuildsALostPlateAndReactivatesPads()
    {
        var (a, b, plate) = _w.Pair(new Vector3(40f, 0f, 100f), "heal");
        // With the plate destroyed and pad a deactivated, the registry must turn a back on and
        // build a new plate that still holds b.
        Object.Destroy(plate.gameObject);
        a.gameObject.SetActive(false);
        _w.Wait(0.6f);
        Assert.True(a.gameObject.activeSelf);
        PlateBehaviour rebuilt = PadRegistry.GetPlateForPad(a);
        Assert.True(rebuilt != null && rebuilt != plate);
        Assert.True(rebuilt.HasPad(b));
    }

    [Fact]
    public void Plate_StaysUnlessTheOtherPadIsHalfAMetreNearer()
    {
        var (a, b, plate) = _w.Pair(new Vector3(80f, 0f, 100f), "near", 4f);
        _w.Goto(new Vector3(81.8f, 0f, 100f));
        _w.Wait(0.3f);
        Assert.Same(b, plate.CurrentPad);
        // Moving the player 0.2 m towards a is enough to cross the half-metre margin: first the
        // plate stays at b, then it moves to a.
        _w.Goto(new Vector3(81.6f, 0f, 100f));
        _w.Wait(0.3f);
        Assert.Same(a, plate.CurrentPad);
    }

    [Fact]
    public void Boarding_NeedsBoardDelayWithoutABreak_AndSteppingOffForArmDelayAfterArrival()
    {
        var (a, b, plate) = _w.Pair(new Vector3(120f, 0f, 100f), "board");
        Board(plate, a);
        _w.Host.Frames(5);
        // Stepping off after 5 frames restarts the boarding count, so 5 more frames on the plate
        // are too few and 10 are enough.
        _w.Goto(plate.transform.position + new Vector3(0f, 0f, -1.5f));
        _w.Goto(plate.transform.position);
        _w.Host.Frames(5);
        Assert.Null(Rider.parent);
        _w.Host.Frames(5);
        Assert.Same(plate.transform, Rider.parent);
        RideOut(plate);
        Assert.Same(b, plate.CurrentPad);
        _w.Wait(1f);
        Assert.Null(Rider.parent);
        Vector3 top = plate.transform.position;
        // After arrival, being off the plate for 0.1 s does not arm a new ride, but 0.3 s does.
        _w.Goto(top + new Vector3(0f, 0f, -1.5f));
        _w.Wait(0.1f);
        _w.Goto(top);
        _w.Wait(1f);
        Assert.Null(Rider.parent);
        _w.Goto(top + new Vector3(0f, 0f, -1.5f));
        _w.Wait(0.3f);
        _w.Goto(top);
        _w.Wait(0.3f);
        Assert.Same(plate.transform, Rider.parent);
        RideOut(plate);
    }

    [Fact]
    public void Path_RisesFromUpPadsAndSinksBelowDownPads_ShiftSpeedsItUp()
    {
        var (a, b, plate) = _w.Pair(new Vector3(160f, 0f, 100f), "path");
        Board(plate, a);
        var up = RideOut(plate);
        // Going up, the plate climbs from its resting height to 2 m above it.
        Assert.Equal((0.0693f, 2.0693f), (up.low, up.high), new TupleComparer());
        a.ApplyEdit("path", 1f, "", "", -1, 0f, 0f, 0f, 0f, 0.04f, "");
        _w.Run("shift on");
        Board(plate, b);
        var down = RideOut(plate);
        _w.Run("shift off");
        // Going down, the plate first sinks a full metre below its resting height, from 0.0693 to
        // -0.9307, and with Shift held it takes under 60% of the frames of the upward ride.
        Assert.Equal((-0.9307f, 2.0693f), (down.low, down.high), new TupleComparer());
        Assert.True(down.frames < up.frames * 0.6f, $"{down.frames} frames with Shift against {up.frames}");
    }

    private class TupleComparer : System.Collections.Generic.IEqualityComparer<(float, float)>
    {
        public bool Equals((float, float) x, (float, float) y) => Mathf.Abs(x.Item1 - y.Item1) < 0.03f && Mathf.Abs(x.Item2 - y.Item2) < 0.03f;
        /// <summary>
        /// A constant hash sends every comparison to Equals, which allows 0.03 of error on each
        /// element.
        /// </summary>
        public int GetHashCode((float, float) obj) => 0;
    }

    [Fact]
    public void Ride_EndsWhenTheRiderStepsOffOrDies()
    {
        var (a, b, plate) = _w.Pair(new Vector3(200f, 0f, 100f), "off");
        Board(plate, a);
        _w.Wait(1f);
        // Leaving the plate mid-ride destroys the plate within one frame and releases the rider;
        // after 0.6 s the registry has built a new one.
        _w.Goto(new Vector3(206f, 0f, 90f));
        _w.Host.Frames(1);
        Assert.True(plate == null);
        Assert.Null(Rider.parent);
        _w.Wait(0.6f);
        plate = PadRegistry.GetPlateForPad(a);
        Board(plate, a);
        _w.Wait(1f);
        Player.m_localPlayer.SetHealth(0f);
        _w.Host.Frames(2);
        // Health is restored at once so the later tests keep a living player.
        Player.m_localPlayer.SetHealth(100f);
        Assert.Null(Rider.parent);
        Assert.True(plate == null);
        _w.Wait(3.5f);
    }

    [Fact]
    public void Placement_AFarGhostLandsOnTheCameraRayHit()
    {
        _w.Place(new Vector3(240f, 0f, 100f));
        _w.Run("look 240.5 0.05 99.05");
        _w.Run("place 240 0 130");
        // The first far placement lands where the camera ray hits the existing pad; the second,
        // looking down from z 120, lands 2 m ahead at z 122.
        Assert.Equal(new Vector3(240.49f, 0.1f, 99.0f), PadBehaviour.All.Last().transform.position, new VectorComparer());
        _w.Goto(new Vector3(240f, 0f, 120f));
        _w.Run("look 240 -5 120");
        _w.Run("place 240 0 150");
        Assert.Equal(new Vector3(240f, 0f, 122f), PadBehaviour.All.Last().transform.position, new VectorComparer());
    }

    private class VectorComparer : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        /// <summary>
        /// Positions may differ by up to 2 cm.
        /// </summary>
        public bool Equals(Vector3 x, Vector3 y) => (x - y).magnitude < 0.02f;
        public int GetHashCode(Vector3 obj) => 0;
    }

    [Fact]
    public void Panel_RefusesAThirdPadEscapeCancelsAndThePickerGoesBack()
    {
        var (a, b, _) = _w.Pair(new Vector3(280f, 0f, 100f), "dup");
        PadBehaviour c = _w.Place(new Vector3(280f, 0f, 110f));
        _w.OpenPanel(c);
        _w.Run("type dup");
        // A third pad may not join dup: the panel stays open and shows the err_pair_max text.
        _w.Run("key Return");
        Assert.True(PadEditPanel.IsOpen);
        Assert.Contains(UnityEngine.HostInput.LastFrame, d => d.Text == Lang.T("err_pair_max"));
        _w.Run("click 790 400");
        _w.Run("click Other");
        Assert.Contains(UnityEngine.HostInput.LastFrame, d => d.Kind == UnityEngine.ControlKind.Texture && d.Text == "item_icons");
        // The first Escape closes only the icon picker and returns to the form with Save; the
        // second closes the panel without saving, so c keeps an empty name and time runs again.
        _w.Run("key Escape");
        Assert.Contains(UnityEngine.HostInput.LastFrame, d => d.Text == "Save");
        _w.Run("key Escape");
        Assert.False(PadEditPanel.IsOpen);
        Assert.Equal("", c.GetPairName());
        Assert.Equal(1f, Time.timeScale);
    }
}
