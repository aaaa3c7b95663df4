using Prirovia.Desktop.Media;
using Xunit;

namespace Prirovia.Desktop.Tests.Media;

public class KernelFrameSourceTests
{
    [Fact]
    public void IdentitySeiOfAFrameIsRead()
    {
        var tag = "0123456789abcdef0123456789abcdef";
        // H.264 SEI unit with one 41-byte user-data payload (type 5): marker, version 1, tag and
        // epoch 1, whose zero run carries emulation-prevention bytes; then the trailing 0x80.
        byte[] frame = [0, 0, 0, 1, 6, 5, 41, .. "PriroviaFrameSrc"u8, 1, .. Convert.FromHexString(tag),
            0, 0, 3, 0, 0, 3, 0, 0, 3, 0, 1, 128];
        Assert.Equal(KernelFrameSource.Identity(tag, 1), KernelFrameSource.Parse(frame));
    }
}
