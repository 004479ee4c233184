/*
 * Runs the watchdog executable as a node and checks its timing and its exit: it starts the main
 * program only after about twenty seconds, starts it again after the program is killed with a new
 * process id, and ends on its own when standby is switched off.
 */
using System.Linq;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    public class DogTests
    {
        [Fact]
        public void DogStartsTheProgramAfterTwentySecondsAndAgainAfterItIsKilled()
        {
            using (Node node = new Node("Port1=18961", "Port2=18962").Start("Basic.DoubleSwitch.Dog.exe"))
            {
                // At 15 seconds the program must not be running yet; by 30 seconds exactly one
                // instance must be.
                System.Threading.Thread.Sleep(15000);
                Assert.Empty(node.Pids("Basic.DoubleSwitch.exe"));
                Assert.True(Node.WaitFor(() => node.Pids("Basic.DoubleSwitch.exe").Count == 1, 15));
                int first = node.Pids("Basic.DoubleSwitch.exe").Single();
                Node.Run("kill", "-9 " + first);
                // The same 15-second quiet period is expected again after the kill.
                System.Threading.Thread.Sleep(15000);
                Assert.Empty(node.Pids("Basic.DoubleSwitch.exe"));
                Assert.True(Node.WaitFor(() => node.Pids("Basic.DoubleSwitch.exe").Count == 1, 15));
                Assert.NotEqual(first, node.Pids("Basic.DoubleSwitch.exe").Single());
            }
        }

        [Fact]
        public void DogEndsItselfWhenStandbyIsOff()
        {
            using (Node node = new Node("isbackup=0").Start("Basic.DoubleSwitch.Dog.exe"))
            {
                // With isbackup=0 the watchdog is expected to exit within ten seconds without
                // starting any Basic.DoubleSwitch process.
                Assert.True(node.Process.WaitForExit(10000));
                Assert.Empty(node.Pids("Basic.DoubleSwitch"));
            }
        }
    }
}
