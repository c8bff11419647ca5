/*
 * Connects a body's TCP client to a loopback listener and sends it one frame taken from the
 * server. ProcTCPData must report true only once all the frame's bytes are in, and
 * ImportReceivedAnm must then pose the body exactly as SetFrame does.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class TcpTests
{
    [Fact]
    public void ReceivedFrameIsApplied()
    {
        var scene = Viewer.StartSample();
        var body = scene.Body();
        // The reference pose is captured at frame 20 and then reset to frame 0, so applying the
        // received frame must visibly change it.
        var frame = scene.server.GetFrameData(20);
        scene.server.SetFrame(20);
        var knee = scene.Link("RightKnee").localRotation;
        var root = scene.Link("Pelvis").localPosition;
        scene.server.SetFrame(0);

        // Port 0 lets the system pick a free port, which is then read back for the body.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        body.SetIP_Port("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.True(body.ConnectTCP());
        using var peer = listener.AcceptTcpClient();
        // Stopping the listener after the accept leaves the accepted connection open.
        listener.Stop();
        // Nothing has been sent yet, so no frame is ready.
        Assert.False(body.ProcTCPData());
        peer.GetStream().Write(frame);
        var clock = Stopwatch.StartNew();
        while (!body.ProcTCPData()) Assert.True(clock.ElapsedMilliseconds < 5000, "no frame received");
        Assert.True(body.ImportReceivedAnm());
        Assert.Equal(knee, scene.Link("RightKnee").localRotation);
        Assert.Equal(root, scene.Link("Pelvis").localPosition);

        // a frame that arrives in two packets is taken whole
        scene.server.SetFrame(0);
        // The first ten bytes go now and the rest 300 ms later from another thread; ProcTCPData
        // must keep returning false in between.
        peer.GetStream().Write(frame, 0, 10);
        _ = Task.Delay(300).ContinueWith(_ => peer.GetStream().Write(frame, 10, frame.Length - 10));
        while (!body.ProcTCPData()) Assert.True(clock.ElapsedMilliseconds < 5000, "no frame received");
        Assert.True(body.ImportReceivedAnm());
        Assert.Equal(knee, scene.Link("RightKnee").localRotation);
        Assert.Equal(root, scene.Link("Pelvis").localPosition);

        // a frame of another length than the body's is refused and changes nothing
        scene.server.SetFrame(0);
        knee = scene.Link("RightKnee").localRotation;
        // Raising blength by 12 makes the received frame's length mismatch; it is restored so
        // later code sees the true length.
        body.blength += 12;
        Assert.False(body.ImportReceivedAnm());
        body.blength -= 12;
        Assert.Equal(knee, scene.Link("RightKnee").localRotation);
    }

    [Fact]
    public void ConnectFailsWithoutAddressOrListener()
    {
        var scene = Viewer.StartSample();
        var body = scene.Body();
        // No address has been set, so connecting fails with a logged message.
        Assert.Contains("Set Correct ip and port number", Viewer.Log(() => Assert.False(body.ConnectTCP())));
        Assert.False(body.ProcTCPData());
        // A port that was free and is now closed ensures that nothing is listening, so the
        // connection attempt fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        body.SetIP_Port("127.0.0.1", port);
        Assert.Contains("error occurred in ConnectTCP()", Viewer.Log(() => Assert.False(body.ConnectTCP())));
    }
}
