/*
 * Base for a board link: it exposes the board's settings and streamed values, and offers read and
 * close operations for concrete transports to implement.
 */
namespace I2CEvalKit2.model;

public abstract class ConnectionHandler
{
  public bool IsDigitalPressure = true;
  public abstract event EventHandler<StreamValuesReceivedArgs>? StreamValuesReceived;
  public abstract BoardSettings Settings { get; internal set; }

  public abstract void TriggerRead(BoardSetting setting);

  public abstract void ReadAll();

  public abstract void Close();
}
