/*
 * Plain pair of an entrance uid and an integer Scanned count.
 */
namespace Prirenix.Core
{
  public class ScannedPerEntrance
  {
    public string EntranceUid { get; set; }

    public int Scanned { get; set; }
  }
}
