// Test helper: holds the mutex Local\EmberBudgetDesktop in its own process, as the first instance
// does on Windows (Mono keeps named mutexes within one process), then runs EmberBudget.exe's entry
// point with no arguments, so the launcher takes its second-launch path.
using System.Reflection;
using System.Threading;

internal static class SecondLaunch {
  private static void Main(string[] args) {
    using (new Mutex(true, "Local\\EmberBudgetDesktop")) {
      Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, new object[] { new string[0] });
    }
  }
}
