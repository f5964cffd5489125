/*
 * Carrier objects that pass a page, an operation, operation info with a server, a server,
 * credentials, or a chosen operation mode between UI components. Only ServerArgs, UserArgs and
 * ModeArgs derive from EventArgs; the other three are plain classes.
 */
using System;
using Prirenix.Core;
using Xamarin.Forms;

namespace Prirenix.Mobile
{
  public class PageArgs
  {
    public ContentPage Page { get; set; }

    public PageArgs(ContentPage page)
    {
      Page = page;
    }
  }

  public class OperationArgs
  {
    public Operation Operation { get; set; }

    public OperationArgs(Operation operation)
    {
      Operation = operation;
    }
  }

  public class OperationInfoArgs
  {
    public OperationInfo OperationInfo { get; set; }
    public Server Server { get; set; }

    public OperationInfoArgs(OperationInfo info, Server server)
    {
      OperationInfo = info;
      Server = server;
    }
  }

  public class ServerArgs : EventArgs
  {
    public Server Server { get; set; }

    public ServerArgs(Server server)
    {
      Server = server;
    }
  }

  public class UserArgs : EventArgs
  {
    public string Username { get; set; }
    public string Password { get; set; }

    public UserArgs(string username, string password)
    {
      Username = username;
      Password = password;
    }
  }

  public class ModeArgs : EventArgs
  {
    public Operation Operation { get; set; }
    public Session Session { get; set; }
    public Entrance Entrance { get; set; }

    /// <summary>
    /// Holds the same three values that MainPage.SetMode takes.
    /// </summary>
    public ModeArgs(Operation operation, Session session, Entrance entrance)
    {
      Operation = operation;
      Session = session;
      Entrance = entrance;
    }
  }
}
