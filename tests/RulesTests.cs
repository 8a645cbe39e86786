using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceFlashing2;
using FlashErrors;
using FlashProtocol;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RulesTests
{
    static readonly DevDescr Dev = new IPDevDescr { Serial = 0x123456, Type = DevTypes.Bootloader };

    [Fact]
    public void MockFlasherCountsDownAndReportsItsSuccessFlag()
    {
        var flasher = (FlasherMock)new FlasherFactoryMock().CreateFlasher(Dev);
        flasher.progress_count = 3;
        flasher.success = true;
        var remaining = new List<int>();
        var done = new TaskCompletionSource<bool>();
        flasher.OnProgress += (total, left) => remaining.Add(left);
        flasher.OnCompeleted += (device, success, message) => done.SetResult(success && device == Dev);
        flasher.Program(new byte[16]);
        Assert.True(done.Task.Wait(5000) && done.Task.Result);
        Assert.Equal(new[] { 6666, 3333, 0 }, remaining);
    }

    [Fact]
    public void CrcCheckValues()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        var crc = new CRCTool();
        crc.Init(CRCTool.CRCCode.CRC16);
        Assert.Equal(0xBB3DUL, crc.crctablefast(check, check.Length));
        crc.Init(CRCTool.CRCCode.CRC_32);
        Assert.Equal(0xCBF43926UL, crc.crctablefast(check, check.Length));
    }

    [Fact]
    public void FlashVerFindsTheFirstVersionInText()
    {
        Assert.Equal(0x03010007u, FlashVer.Find("Bootloader v3.1.7, board 2.4").VerInt);
        Assert.Equal(0x02050000u, FlashVer.Find("BL 2.5").VerInt);
        Assert.Equal(0u, FlashVer.Find("no version here").VerInt);
    }

    // a v3 answer: serial, type, length, command, result, detail, value
    static byte[] Answer(uint serial, DevTypes type, FlashCommand cmd, byte result, uint value)
    {
        byte[] a = new byte[14];
        Convertor.UInt32ToArray(serial, a, 0);
        a[3] = (byte)type;
        a[4] = 12;
        a[5] = (byte)cmd;
        a[6] = result;
        Convertor.UInt32ToArray(value, a, 8);
        return a;
    }

    [Fact]
    public void FlashProtocol2ParseResponse()
    {
        var p = new FlashProtocol2();
        Assert.Equal(FlashError.FE_ANOTHER_DEVICE, p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123457, DevTypes.Bootloader, FlashCommand.Write, 0, 0)));
        Assert.Equal(FlashError.FE_ANOTHER_DEVICE, p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123456, DevTypes.Normal, FlashCommand.Write, 0, 0)));
        Assert.Equal(FlashError.FE_WRONG_CMD_RESPONSE, p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123456, DevTypes.Bootloader, FlashCommand.Start, 0, 0)));
        var e = Assert.Throws<FlasherException>(() => p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123456, DevTypes.Bootloader, FlashCommand.Write, 8, 0)));
        Assert.Contains("ERR_NOT_FIT", e.Message);
        Assert.Throws<FlasherFailure>(() => p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123456, DevTypes.Bootloader, FlashCommand.Write, 6, 0)));
        Assert.Equal(2048u, ((ResultWrite)p.ParseResponse(Dev, FlashCommand.Write, Answer(0x123456, DevTypes.Bootloader, FlashCommand.Write, 0, 2048))).next_offset);
    }

    [Fact]
    public void FlashCommandsParseResponse()
    {
        var p = new FlashCommands();
        byte[] a = new byte[16];
        Convertor.UInt32ToArray((uint)FlashCommand.Write, a, 0);
        Convertor.UInt32ToArray((uint)FlashError.FE_EXCEPTION, a, 4);
        var e = Assert.Throws<FlasherException>(() => p.ParseResponse(Dev, FlashCommand.Write, a));
        Assert.Contains("FE_EXCEPTION", e.Message);
        Convertor.UInt32ToArray(0, a, 4);
        Convertor.UInt32ToArray(4096, a, 12);
        Assert.Equal(4096u, ((ResultWrite)p.ParseResponse(Dev, FlashCommand.Write, a)).next_offset);
        Assert.Equal(0x02030000u, ((ResultVersion)p.ParseResponse(Dev, FlashCommand.Version, Encoding.ASCII.GetBytes("Bootloader 2.3"))).version.VerInt);
        e = Assert.Throws<FlasherException>(() => p.ParseResponse(Dev, FlashCommand.Version, Encoding.ASCII.GetBytes("Bootloader")));
        Assert.Contains("Bootloader", e.Message);
    }

    [Fact]
    public void FlashCommandsWritePacketCarriesCrc32AndLastChunkBit()
    {
        var p = new FlashCommands();
        byte[] image = Encoding.ASCII.GetBytes("xxabc");
        byte[] packet = p.BuildWritePacket(Dev, image, 2, 3, false);
        Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }, packet.Take(8));
        Assert.Equal(0x352441C2u, Convertor.ToUInt32(packet, 8));
        Assert.Equal("abc", Encoding.ASCII.GetString(packet, 12, 3));
        Assert.Equal(0xB52441C2u, Convertor.ToUInt32(p.BuildWritePacket(Dev, image, 2, 3, true), 8));
    }
}
