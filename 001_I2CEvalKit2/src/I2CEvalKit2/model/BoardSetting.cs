/*
 * Base class for one board register. It holds the register's name, index and flags, and it tracks
 * reads. ReadInitiated marks a read as pending and starts a one-second one-shot timer.
 * CallSettingRead stops the timer and raises SettingRead with success. If the timer elapses while
 * the read is still pending, it raises SettingRead with failure.
 */
using I2CEvalKit2.viewmodel;
using System.Timers;

namespace I2CEvalKit2.model;

public abstract class BoardSetting : ObservableObject
{
  /// <summary>
  /// Public field, also exposed as Text; BoardSettings.SaveToFile compares it by value.
  /// </summary>
  public string name;

  public abstract string Data { get; set; }

  public abstract override string ToString();
  public abstract bool FromString(string input);

  public bool ReadOnly { get; set; }

  public string Text
  {
    get { return name; }
    set
    {
      name = value;
    }
  }
  public int Index { get; protected set; }

  public bool Written { get; set; }

  private System.Timers.Timer timeoutTimer = new System.Timers.Timer();
  /// <summary>
  /// 1 while a read is outstanding, 0 otherwise; the timeout clears it with Interlocked.Exchange.
  /// </summary>
  private int readPending;

  public event EventHandler<SettingReadEventArgs>? SettingRead;

  public BoardSetting()
  {
    name = "App Error";
    timeoutTimer.Interval = 1000;
    timeoutTimer.AutoReset = false;
    // The timer fires on a thread-pool thread, so SettingRead handlers may run off the UI thread.
    // A read completed meanwhile has cleared readPending, so no failure follows its success.
    timeoutTimer.Elapsed += (s, e) =>
    {
      if (Interlocked.Exchange(ref readPending, 0) == 1)
        SettingRead?.Invoke(this, new SettingReadEventArgs(false));
    };
  }

  public void ReadInitiated()
  {
    // Set before the timer starts, so an Elapsed event always sees the pending flag.
    readPending = 1;
    timeoutTimer.Start();
  }

  public void CallSettingRead()
  {
    // If the timer has already begun elapsing, clearing readPending here makes its Exchange return
    // 0, so it raises no failure event.
    timeoutTimer.Stop();
    readPending = 0;
    SettingRead?.Invoke(this, new SettingReadEventArgs(true));
  }

}

public class SettingReadEventArgs : EventArgs
{
  public bool ReadSuccessfully { get; private set; }

  public SettingReadEventArgs(bool readSuccessfully)
  {
    ReadSuccessfully = readSuccessfully;
  }
}
