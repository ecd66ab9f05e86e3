namespace I2CEvalKit2.model;

/// <summary>
/// Read-only setting reporting which board and firmware is attached.
/// </summary>
public class BoardTypeSetting : BoardIntSetting
{
  public enum BoardTypes
  {
    unknown = -1,
    fastResponse = 1,
    costOptimised = 2,        //!< GP Driver board
    singlePumpModule = 3,     //!< SPM
    softDriver = 4
  }

  /// <summary>
  /// A type number the board reports that is not listed in BoardNames is named as unknown.
  /// </summary>
  public string Name { get { return BoardNames.GetValueOrDefault(BoardType, BoardNames[BoardTypes.unknown]); } }

  public BoardTypes BoardType
  {
    get
    {
      return (BoardTypes)Value;
    }
  }

  /// <summary>
  /// Has an entry for every BoardTypes member.
  /// </summary>
  private Dictionary<BoardTypes, string> BoardNames = new Dictionary<BoardTypes, string>()
  {
    { BoardTypes.unknown, "Unknown" },
    { BoardTypes.fastResponse, "Fast Response" },
    { BoardTypes.costOptimised, "GP Driver" },
    { BoardTypes.singlePumpModule, "SPM" },
    { BoardTypes.softDriver, "Soft Driver" }
  };

  public BoardTypeSetting(BoardTypes defaultType, int index, string Name, bool ReadOnly) : base((short)defaultType,index,Name, ReadOnly)
  {
  }
}
