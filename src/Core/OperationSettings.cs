/*
 * Stores the session and entrance chosen for one operation in a SQLite row. It checks those uids
 * against the current lists and clears any uid that no longer matches. A cleared value stays in
 * memory until Save writes the row.
 */
using System.Collections.Generic;
using SQLite;

namespace Prirenix.Core
{
  public class OperationSettings
  {
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [MaxLength(40)]
    public string OperationUid { get; set; }

    [MaxLength(40)]
    public string UserUid { get; set; }

    [MaxLength(40)]
    public string SessionUid { get; set; }

    [MaxLength(40)]
    public string EntranceUid { get; set; }

    /// <summary>
    /// Not persisted; it must be assigned before Save, since Save calls Update on this connection.
    /// </summary>
    [Ignore]
    public SQLiteConnection Db { get; set; }

    public bool ValidateSession(List<Session> sessions)
    {
      // A null uid means nothing is selected, so it counts as valid and no list is scanned.
      if (SessionUid == null) {
        return true;
      }
      foreach (var e in sessions) {
        if (e.Uid == SessionUid) {
          return true;
        }
      }
      SessionUid = null;
      return false;
    }

    public bool ValidateEntrance(List<Entrance> entrances)
    {
      if (EntranceUid == null) {
        return true;
      }
      foreach (var e in entrances) {
        if (e.Uid == EntranceUid) {
          return true;
        }
      }
      EntranceUid = null;
      return false;
    }

    public void Save()
    {
      Db.Update(this);
    }
  }
}
