/*
 * Drives MagicPassDeviceService against zkemkeeper's CZKEM, whose static members let a test act as
 * the hardware and inspect it. DevicePassword and ErrorWrongPassword cover connecting, PresentCard
 * puts a card at the reader, and DoorOpenUntil and FactoryDate expose the relay and the clock.
 * That device state is static, so it carries over between tests in one run.
 */
using MitaRix.PdksGateway.Services;
using zkemkeeper;

namespace PdksGateway.Tests;

public class DeviceServiceTests
{
    [Fact]
    public async Task ConnectsWithTheDevicePasswordReportsAWrongOneAndDisconnects()
    {
        var device = new MagicPassDeviceService();
        var statuses = new List<(bool Connected, string Message)>();
        device.OnConnectionStatusChanged += (connected, message) => statuses.Add((connected, message));

        // 1234 is not DevicePassword, so the first status reports a failed connect whose message
        // carries ErrorWrongPassword's code.
        Assert.False(await device.ConnectAsync("127.0.0.1", 4370, 1234));
        Assert.True(await device.ConnectAsync("127.0.0.1", 4370, CZKEM.DevicePassword));
        device.Disconnect();

        // One status per step: failed connect, connect, disconnect.
        Assert.Equal(new[] { false, true, false }, statuses.Select(s => s.Connected));
        Assert.Contains(CZKEM.ErrorWrongPassword.ToString(), statuses[0].Message);
    }

    [Fact]
    public async Task OpensTheDoorForThreeSecondsAndSetsTheClockToThePc()
    {
        var device = new MagicPassDeviceService();
        await device.ConnectAsync("127.0.0.1", 4370, CZKEM.DevicePassword);

        device.TriggerDoorRelay(3);
        Assert.True(CZKEM.IsDoorOpen);
        // 3 seconds become 30 tenths, so the relay stays open 3000 ms from the trigger. The lower
        // bound leaves time for what ran since then.
        Assert.InRange(CZKEM.DoorOpenUntil - DateTime.Now, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(3));

        // The clock runs on from FactoryDate until a sync, so its year matches until then. A sync
        // earlier in the same run would change this.
        Assert.Equal(CZKEM.FactoryDate.Year, device.GetDeviceInfo().DeviceTime.Year);
        device.SyncDeviceTime();
        // The device time is built from whole seconds, so it can trail the PC by up to a second,
        // hence the lower bound.
        Assert.InRange(device.GetDeviceInfo().DeviceTime, DateTime.Now.AddSeconds(-2), DateTime.Now);
        device.Disconnect();
    }

    [Fact]
    public async Task CardAtTheReaderArrivesAsHexAndIsCountedInTheDeviceInfo()
    {
        var device = new MagicPassDeviceService();
        var swipes = new List<(string Card, int Enroll)>();
        device.OnCardSwiped += (card, enroll, time) => swipes.Add((card, enroll));
        await device.ConnectAsync("127.0.0.1", 4370, CZKEM.DevicePassword);
        // The record count is shared across tests, so only the rise by one is checked.
        int recordsBefore = device.GetDeviceInfo().LogCount;

        // PresentCard raises the event on the calling thread, so the swipe is recorded before the
        // asserts.
        CZKEM.PresentCard(0x04A1B2C3);

        var info = device.GetDeviceInfo();
        device.Disconnect();
        Assert.Equal(new[] { ("04A1B2C3", 0) }, swipes);
        Assert.Equal(recordsBefore + 1, info.LogCount);
        // Each text field must hold a value read from the device, not the "-" this test treats as
        // unset.
        Assert.NotEqual("-", info.FirmwareVersion);
        Assert.NotEqual("-", info.SerialNumber);
        Assert.NotEqual("-", info.MacAddress);
    }

    [Fact]
    public void TestCardIsRaisedWithoutTheDevice()
    {
        var device = new MagicPassDeviceService();
        var swipes = new List<(string Card, int Enroll)>();
        device.OnCardSwiped += (card, enroll, time) => swipes.Add((card, enroll));

        // No connection is made: the event comes straight from SimulateCardRead, with its UID and
        // enroll number unchanged.
        device.SimulateCardRead("04A1B2C3", 104);

        Assert.Equal(new[] { ("04A1B2C3", 104) }, swipes);
    }
}
