/*
 * Pairs a running thread with its database command and start time so the work can later be
 * forcibly stopped once it outlives a timeout; each instance takes a sequential Id from a shared
 * static counter.
 */
using System.Threading;
using System;
using System.Data;
using SCHEMA.Commons.Logging;
using Siemens.Automation.ST4.Commons.Logging;
using SCHEMA.ST4.Index.Core.ProjectExceptions;

namespace SCHEMA.ST4.Index.Core {
  internal class ThreadController {
    private static ulong number = 0;
    private Thread executingThread;
    private IDbCommand executingCommand;
    private DateTime threadStartingTime;
    public readonly ulong Id;

    public ThreadController(Thread executingThread, IDbCommand executingCommand) {
      if(executingThread == null || executingCommand == null ) {
        IndexCoreAssertion ex = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0079);
        Logger.Log(this.GetType(), ex);
        throw(ex);
      }
      this.executingThread = executingThread;
      this.executingCommand = executingCommand;
      this.threadStartingTime = DateTime.Now;

      // The shared counter restarts at 0 on reaching Int64.MaxValue, keeping Ids within the signed
      // 64-bit range.
      if (number >= Int64.MaxValue) number = 0;
      Id = number++;
    }

    public bool Release(TimeSpan releasedTimeout) {
      bool result = false;

      // Age counts from construction: an instance created 31 seconds ago with a 30-second timeout
      // passes this test and returns true.
      if((DateTime.Now - this.threadStartingTime) > releasedTimeout) {
        // Separate try blocks let each step fail with only a warning while the later steps still
        // run.
        try {
          Log.Debug(this.GetType(), "Killing thread for SQL command: " + this.executingCommand.CommandText);
          this.executingCommand.Connection.Close();
        }
        catch(Exception ex) {
          Log.Warn(this.GetType(), ex.Message);
        }
        try {
          this.executingCommand.Dispose();
        }
        catch(Exception ex) {
          Log.Warn(ex.Message);
        }
        try {
          this.executingThread.Abort();
        }
        catch(Exception ex) {
          Log.Warn(ex.Message);
        }

        result = true;
      }
      return result;
    }
  }
}
