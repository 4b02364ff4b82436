/*
 * Drives Form1 the way a user would: it fills boxes, clicks buttons and reads the status label and
 * received list. Each test starts from a shown form already opened with the default settings, so
 * device 0, CAN 0 is ready. The last test calls Module1.Receive directly to check that the receive
 * array is untouched when nothing is waiting.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

// Every job runs on the stand-in of the card's driver, through Form1 as Main creates it.
public class Form1Tests : IDisposable
{
    private readonly Form1 form = new Form1();

    public Form1Tests()
    {
        form.Show();
        // Every test depends on this open succeeding with the default boxes.
        Assert.Equal("Open OK", Click(form.cmdOpen));
    }

    public void Dispose() => form.Dispose();

    /// <summary>
    /// PerformClick runs the handler synchronously, so the label already holds that command's
    /// result.
    /// </summary>
    private string Click(Button cmd)
    {
        cmd.PerformClick();
        return form.lblStatus.Text;
    }

    /// <summary>
    /// SendType is left at its default "0".
    /// </summary>
    private string Send(string id, bool extern_, bool remote, string data)
    {
        form.txtID.Text = id;
        form.chkExtern.Checked = extern_;
        form.chkRemote.Checked = remote;
        form.txtData.Text = data;
        return Click(form.cmdSend);
    }

    [Fact]
    public void OpenFailsOnACardThatIsNotThere()
    {
        // Open parses Device again on each click, so this number is used at once.
        form.txtDevice.Text = "9";
        Assert.Equal("Open failed", Click(form.cmdOpen));
    }

    [Fact]
    public void ReceiveListsEachSentFrame()
    {
        Assert.Equal("Send OK", Send("1ABCDEF0", true, true, "01 23 45 67 89 AB CD EF"));
        Assert.Equal("Send OK", Send("123", false, false, "0A FF"));
        Assert.Equal("Receive OK", Click(form.cmdReceive));
        // Frames come back in the order they were sent, and an 8-byte extended remote frame keeps
        // both flags.
        Assert.Equal(new object[] { "ID 1ABCDEF0 Extern 1 Remote 1 DataLen 8 Data 01 23 45 67 89 AB CD EF",
            "ID 123 Extern 0 Remote 0 DataLen 2 Data 0A FF" }, form.lstReceive.Items.Cast<object>());
    }

    [Fact]
    public void ClearDropsWaitingFrames()
    {
        Send("7", false, false, "01");
        Assert.Equal("Clear OK", Click(form.cmdClear));
        Click(form.cmdReceive);
        Assert.Empty(form.lstReceive.Items);
    }

    [Fact]
    public void SendFailsAfterResetUntilOpen()
    {
        Assert.Equal("Reset OK", Click(form.cmdReset));
        // After a reset the channel needs Open again, which runs OpenDevice and InitCan afresh.
        Assert.Equal("Send failed", Send("7", false, false, ""));
        Click(form.cmdOpen);
        Assert.Equal("Send OK", Send("7", false, false, ""));
    }

    [Fact]
    public void SendFailsAfterClose()
    {
        Assert.Equal("Close OK", Click(form.cmdClose));
        Assert.Equal("Send failed", Send("7", false, false, ""));
    }

    [Fact]
    public void ReceiveWithNoFrameWaitingLeavesRecAsItWas()
    {
        Module1.PCI68XX_CAN_OBJ[] Rec = new Module1.PCI68XX_CAN_OBJ[1];
        Rec[0].Initialize();
        Rec[0].ID = 0x55;
        Rec[0].data[0] = 0x66;
        // A return of 0 means no frame was copied, so the values set above must survive.
        Assert.Equal(0, Module1.Receive(0, 0, ref Rec, 1, 0));
        Assert.Equal(0x55, Rec[0].ID);
        Assert.Equal(0x66, Rec[0].data[0]);
    }
}
