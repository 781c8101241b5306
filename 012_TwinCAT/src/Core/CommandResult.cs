using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Core
{  
  /// <summary>
  /// Command execution result
  /// </summary>
  public enum CommandResult
  {
    /// <summary>
    /// Command processing result not set.
    /// </summary>
    NotSet		= 0,
    /// <summary>
    /// Command has not been processed (same value as <see cref="NotSet"/>).
    /// </summary>
    NotProcessed	= NotSet,
    /// <summary>
    /// Same value as <see cref="NotSet"/>.
    /// </summary>
    None		= NotSet,
    /// <summary>
    /// Command still in progress.
    /// </summary>
    Processing	= 1,
    /// <summary>
    /// Command execution success.
    /// </summary>
    Ok			= 2,
    /// <summary>Same value as <see cref="Ok"/>.</summary>
    Success		= Ok,
    /// <summary>Same value as <see cref="Ok"/>.</summary>
    Succeeded	= Ok,
    /// <summary>Same value as <see cref="Ok"/>.</summary>
    Completed	= Ok,
    /// <summary>
    /// Command execution canceled by user.
    /// </summary>
    Canceled	= 3,
    /// <summary>Same value as <see cref="Canceled"/>.</summary>
    Cancelled	= Canceled,
    /// <summary>
    /// Command execution failed.
    /// </summary>
    Failed		= 4,
    /// <summary>Same value as <see cref="Failed"/>.</summary>
    Error		= Failed,
    /// <summary>
    /// Command execution timed out.
    /// </summary>
    Timeout		= 5,
    /// <summary>
    /// Command execution skipped.
    /// </summary>
    Skipped		= 6,
  }

  /// <summary>
  /// Specialized command processing result methods (ext. method).
  /// </summary>
  public static class CommandResultExtension
  {
    /// <summary>
    /// Gets value indicating that the command 
    /// processing was successful.
    /// </summary>
    public static bool Succeeded(this CommandResult result)
    {
      // Only Ok counts as success; Skipped and NotSet are neither succeeded nor failed.
      if (result == CommandResult.Ok)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Gets value indicating that the command 
    /// processing has failed.
    /// </summary>
    public static bool Failed(this CommandResult result)
    {
      // Canceled and Timeout count as failures here, although ThrowOnError treats Canceled as no
      // error.
      switch (result)
      {
        case CommandResult.Failed:
        case CommandResult.Canceled:
        case CommandResult.Timeout:
          return true;
      }
      return false;
    }
  }
}
