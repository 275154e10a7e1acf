using System.Linq;
using TiltFive;
using UnityEngine;
using Xunit;

namespace TaleSpireTiltFive.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void MiniIsPickedUpAndDropped()
        {
            var t = Table.Started();
            var eyes = TileRenderHooks.EyeCameras;
            Assert.Equal(4, eyes.Count);
            Table.Aim(1, t.Aria.transform.position + Vector3.up * 0.5f);
            Host.Run(0.6f);
            Devices.SetTrigger(PlayerIndex.One, 1f);
            Host.Run(0.2f);
            Assert.True(t.Aria.IsHeld);
            Table.Aim(1, new Vector3(4.2f, 0f, 3.7f));
            Host.Run(0.5f);
            Devices.SetTrigger(PlayerIndex.One, 0f);
            Host.Run(0.2f);
            Assert.False(t.Aria.IsHeld);
            Assert.Equal(new Vector3(4.5f, 0f, 3.5f), t.Aria.transform.position);
            Assert.Empty(Host.Errors);
        }
    }
}
