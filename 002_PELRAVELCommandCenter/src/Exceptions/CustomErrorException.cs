using System;
using System.Windows.Forms;

namespace PELRAVEL.CommandCenter.Exceptions
{
  /// <summary>
  /// Base error class for all other exceptions.
  /// </summary>
  [Serializable]
  class CustomErrorException: ApplicationException
  {
    /// <summary>
    /// Same text as Message, exposed for internal callers.
    /// </summary>
    internal string ErrorMessage
    {
      get { return(Message); }
    }

    internal CustomErrorException(string errorMessage): base(errorMessage)
    {
    }

    internal CustomErrorException(string errorMessage, Exception innerEx): base(errorMessage, innerEx)
    {
    }
  }

  /// <summary>
  /// Exception class which is thrown when the PELRAVEL Command Center customized OCOV shared memory (when connecting)
  /// is not found.
  /// </summary>
  class SharedMemoryNotFound: CustomErrorException
  {
    /// <summary>
    /// Unlike the other error types, this message is a mutable static field, so a change to it
    /// affects every later instance.
    /// </summary>
    internal static string errMsg = "Could not connect to PELRAVEL Command Center.";

    internal SharedMemoryNotFound(): base(errMsg)
    {
    }

    internal SharedMemoryNotFound(Exception innerEx): base(errMsg, innerEx)
    {
    }
  }

  /// <summary>
  /// Exception class which is thrown when the PELRAVEL Command Center customized OCOV shared memory (when connecting)
  /// is invalid.
  /// </summary>
  class SharedMemoryInvalid: CustomErrorException
  {
    private const string errMsg = "Connected to invalid PELRAVEL Command Center shared memory.";

    internal SharedMemoryInvalid()
      : base(errMsg)
    {
    }

    internal SharedMemoryInvalid(Exception innerEx)
      : base(errMsg, innerEx)
    {
    }
  }

  /// <summary>
  /// Exception class which is thrown when the PELRAVEL Command Center customized OCOV shared memory (when connecting)
  /// is flagged as dead.
  /// </summary>
  class SharedMemoryDead : CustomErrorException
  {
    private const string errMsg = "Connected to PELRAVEL Command Center shared memory that is flagged as dead.";

    internal SharedMemoryDead()
      : base(errMsg)
    {
    }

    internal SharedMemoryDead(Exception innerEx)
      : base(errMsg, innerEx)
    {
    }
  }

  /// <summary>
  /// Exception class which is thrown when the PELRAVEL Command Center customized OCOV shared memory (when connecting)
  /// has an unsupported version.
  /// </summary>
  class SharedMemoryVersionNotSupported: CustomErrorException
  {
    private const string errMsg = "Connected to an unsupported version of PELRAVEL Command Center shared memory.";

    internal SharedMemoryVersionNotSupported()
      : base(errMsg)
    {
    }

    internal SharedMemoryVersionNotSupported(Exception innerEx)
      : base(errMsg, innerEx)
    {
    }
  }
}
