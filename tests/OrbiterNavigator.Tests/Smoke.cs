using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace OrbiterNavigator.Tests {
public class Smoke {
  [Fact] public void ctx() {
    Console.WriteLine("before " + SynchronizationContext.Current + " thread " + Thread.CurrentThread.ManagedThreadId);
    var f = new Form();
    Console.WriteLine("after ctor " + SynchronizationContext.Current);
    f.Show();
    Console.WriteLine("after show " + SynchronizationContext.Current);
    f.Close();
  }
}}
