using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Flashers;

// each job through FlasherFactory as the example joins it, against the device stand-in
public class FlashingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly List<IDisposable> running = new List<IDisposable>();
    Process socat;
    static readonly byte[] Image = new byte[5000];

    static FlashingTests()
    {
        new Random(7).NextBytes(Image);
    }

    public void Dispose()
    {
        running.ForEach(r => r.Dispose());
        socat?.Kill();
        Directory.Delete(dir, true);
    }

    Stubs.Device Device(uint version = 0x03010000, bool bootloader = true, int flash = 65536)
    {
        var d = new Stubs.Device { Version = version, Bootloader = bootloader, FlashSize = flash, ImageFile = Path.Combine(dir, "saved.bin") };
        running.Add(d);
        return d;
    }

    // a pty pair: the device's end and the flasher's
    (string, string) Pty()
    {
        string a = Path.Combine(dir, "device"), b = Path.Combine(dir, "port");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={a},ignoreeof pty,raw,echo=0,link={b},ignoreeof");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(a) && File.Exists(b), 5000));
        return (a, b);
    }

    internal static (bool, string, List<int>) Flash(string[] args, byte[] image)
    {
        IFlasher flasher = new FlasherFactory().CreateFlasher(Example.Program.Find(args));
        var remaining = new List<int>();
        var done = new TaskCompletionSource<(bool, string)>();
        flasher.OnProgress += (total, left) => remaining.Add(left);
        flasher.OnCompeleted += (device, success, message) => done.TrySetResult((success, message));
        flasher.Program(image);
        Assert.True(done.Task.Wait(60000));
        return (done.Task.Result.Item1, done.Task.Result.Item2, remaining);
    }

    internal void AssertFlashed(params string[] args) => AssertFlashed(Image, Image, args);

    internal void AssertFlashed(byte[] image, byte[] saved, string[] args)
    {
        var (success, message, remaining) = Flash(args, image);
        Assert.True(success, message);
        Assert.Contains(0, remaining);
        string file = Path.Combine(dir, "saved.bin");
        SpinWait.SpinUntil(() => File.Exists(file) && new FileInfo(file).Length == saved.Length, 5000);
        Assert.Equal(saved, File.ReadAllBytes(file));
    }

    [Fact]
    public void FlashesV3OverIp()
    {
        Device().ServeUdp(5002);
        AssertFlashed("ip", "1193046");
    }

    [Fact]
    public void FlashesV2OverIp()
    {
        Device(0x02000000).ServeUdp(5002);
        AssertFlashed("ip", "1193046");
    }

    [Fact]
    public void FlashesV3OverUart()
    {
        var (device, port) = Pty();
        Device().ServeUart(device);
        AssertFlashed("uart", port);
    }

    [Fact]
    public void ImageLargerThanFlashFailsWithTheDevicesError()
    {
        Device(flash: 2048).ServeUdp(5002);
        var (success, message, _) = Flash(new[] { "ip", "1193046" }, Image);
        Assert.False(success);
        Assert.Contains("ERR_NOT_FIT", message);
    }

    [Fact]
    public void DeviceInApplicationModeIsNotFound()
    {
        Device(bootloader: false).ServeUdp(5002);
        DevDescr found = Example.Program.Find(new[] { "ip", "1193046" });
        Assert.False(found.BLMode);
        var e = Assert.Throws<FlasherException>(() => new FlasherFactory().WaitForBootloader(found, DevMediaType.IP));
        Assert.StartsWith("Device not found", e.Message);
    }

    [Fact]
    public void UnknownBootloaderVersionGivesNoFlasher()
    {
        Device(0x04000000).ServeUdp(5002);
        Assert.Null(new FlasherFactory().CreateFlasher(Example.Program.Find(new[] { "ip", "1193046" })));
    }

    // the stand-in libusb reads its devices from the process environment
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    [Theory]
    [InlineData(0x03010000u)]
    [InlineData(0x02000000u)]
    public void FlashesOverUsb(uint version)
    {
        Device(version).ServeUdp(6002);
        setenv("USB_STUB_DEVICES", "0483:5740:OTHER:6003;0483:5740:SN1:6002", 1);
        AssertFlashed("usb", "0483", "5740", "SN1");
    }

    // a device unplugged before the flashing or during it: one completion, a failure
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UsbDeviceGoneFailsOnce(bool beforeFlashing)
    {
        var device = Device();
        device.ServeUdp(6002);
        setenv("USB_STUB_DEVICES", "0483:5740:SN1:6002", 1);
        IFlasher flasher = new FlasherFactory().CreateFlasher(Example.Program.Find(new[] { "usb", "0483", "5740", "SN1" }));
        var completions = new List<bool>();
        flasher.OnProgress += (total, left) => { if (left < total) device.Dispose(); };
        flasher.OnCompeleted += (d, success, message) => completions.Add(success);
        if (beforeFlashing)
            device.Dispose();
        flasher.Program(Image);
        Assert.True(SpinWait.SpinUntil(() => completions.Count > 0, 20000));
        Thread.Sleep(500);
        Assert.Equal(new[] { false }, completions);
    }

    // the stand-in FTD2XX reads its cable from the process environment; the device's end of it
    string FtdiCable()
    {
        var (device, port) = Pty();
        setenv("FTD2XX_SERIAL", "FT01", 1);
        setenv("FTD2XX_PTY", port, 1);
        return device;
    }

    // whole blocks of eight bytes, the last one padded with zeros
    [Fact]
    public void FlashesThroughFtdiCable()
    {
        Device().ServeFtdi(FtdiCable());
        byte[] image = Image[..4997];
        AssertFlashed(image, image.Concat(new byte[3]).ToArray(), new[] { "ftdi", "FT01" });
    }

    [Fact]
    public void FtdiWritePastTheFlashFails()
    {
        Device(flash: 2048).ServeFtdi(FtdiCable());
        var (success, _, _) = Flash(new[] { "ftdi", "FT01" }, Image);
        Assert.False(success);
    }

    // a switch to the bootloader that the device doesn't answer leaves the cable free for the next try
    [Fact]
    public void FtdiCableIsFreedAfterAnUnansweredSwitch()
    {
        string device = FtdiCable();
        Assert.Throws<EFTDIException>(() => new FlasherFactory().CreateFlasher(Example.Program.Find(new[] { "ftdi", "FT01" })));
        Device().ServeFtdi(device);
        AssertFlashed("ftdi", "FT01");
    }
}
