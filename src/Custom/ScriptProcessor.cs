/*
 * Polls a source directory for script files matching a filter and handles at most one file per
 * call to Check. It picks the file with the oldest last-write time that can be opened for reading
 * and was not already handled at that same write time. That file goes to a ScriptReader built from
 * the client and is then moved into the copy directory. A table of handled paths and their write
 * times lasts for the object's lifetime and is shared by all calls.
 */
using System;
using System.Collections;
using System.IO;
using SCHEMA.ST4.Index.Core.Client;
using SCHEMA.ST4.Index.Core.Custom;
using SCHEMA.ST4.Index.Messages;
using SCHEMA.Commons.Logging;

namespace SCHEMA.ST4.Index.Core.Custom
{
	/// <summary>
	///  Обработка скриптов.
	/// </summary>
	public class ScriptProcessor
	{
    private string sourceDirectory;
    private string copyDirectory;
    private string fileFilter;

    private ScriptReader reader;

    /// <summary>
    /// Maps a file path, as returned by Directory.GetFiles, to the last-write time the file had
    /// when it was picked, so a file is picked again only once its write time changes.
    /// </summary>
    private Hashtable workedScripts = null;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="client">Клиент (для операций с хранилищем).</param>
    /// <param name="sourceDirectory">Каталог, в котором нужно отслеживать скрипты для индексации.</param>
    /// <param name="copyDirectory">Каталог, в который скрипт для индексации должен быть перемещен, после выполнения.</param>
    /// <param name="fileFilter">Фильтр для имени файла.</param>
    public ScriptProcessor(Client.Client client, string sourceDirectory, string copyDirectory, string fileFilter)
    {
    	this.sourceDirectory = sourceDirectory;
    	this.copyDirectory = copyDirectory;
    	this.fileFilter = fileFilter;

    	if (client == null || this.sourceDirectory == null || this.copyDirectory == null)
    	{
    		Log.Error(this.GetType(), "Parameters client, sourceDirectory, copyDirectory can't be null");
      			throw new Messages.IndexException("IS1519");
    	}

    	// The reader keeps the client, and Check reaches the message texts for its log lines
    	// through reader.ST4Client.
    	reader = new ScriptReader(client);
      workedScripts = new Hashtable();
    }

    /// <summary>
    /// Выполняет проверку директории и выполняет скрипт (если обнаружен) для загрузки индексов.
    /// </summary>
    /// <returns>True, если скрипт обнаружен.</returns>
    public bool Check()
    {
      // Stays false on every path except the one where a script is processed and moved.
      bool result = false;
      
      //Looking the scripts in directory
      Log.Debug(this.GetType(), 
        reader.ST4Client.Processor.ItemsInformation.GetRowMessage("startcheckscript"));
      if (!Directory.Exists(sourceDirectory))
      {
        Log.Warn(this.GetType(), 
          reader.ST4Client.Processor.ItemsInformation.GetRowMessage("directorynotexists", sourceDirectory));
      }
      else
      {
        string[] files = Directory.GetFiles(sourceDirectory, fileFilter);
        if (files == null || files.Length == 0)
        {
          Log.Debug(this.GetType(), 
            "Directory {0} contains not scripts for indexing.", sourceDirectory);
        }
        else
        {
          string minName = null;
          // Starting at DateTime.MaxValue lets any real write time win the first comparison, and
          // because the test is a strict less-than, a tie keeps the file met first.
          DateTime minTime = DateTime.MaxValue;
          //Find the oldest script
          foreach (string file in files)
          {
            DateTime currentTime = File.GetLastWriteTime(file);
            // workedScripts[file] is null for a path not seen before, and Equals(null) is false,
            // so new files qualify, while a file handled at 10:00 whose write time is still 10:00
            // is skipped.
            if (currentTime < minTime && !currentTime.Equals(workedScripts[file]))
            {
              try
              {
                // Opening and closing at once only tests whether the file can be read now; a file
                // that cannot be opened throws, is logged at debug level and is left for a later
                // call.
                FileStream fs = File.OpenRead(file);
                fs.Close();
                minTime = currentTime;
                minName = file;
              }
              catch (Exception e)
              {
                Log.Debug(this.GetType(), "Can't open file " + file, e);
              }
            }
          }
          Log.Info(this.GetType(), 
            reader.ST4Client.Processor.ItemsInformation.GetRowMessage("startindexscript", minName));
          if (minName != null)
          {
            // The write time is recorded before processing, so if reader.Process throws, the same
            // unchanged file is not chosen again on the next call.
            workedScripts[minName] = minTime;
            reader.Process(minName);
            if (!Directory.Exists(copyDirectory))
            {
              Log.Info(this.GetType(), 
                reader.ST4Client.Processor.ItemsInformation.GetRowMessage("creatingdirectory", copyDirectory));
              Directory.CreateDirectory(copyDirectory);
            }

            Log.Info(this.GetType(), 
              reader.ST4Client.Processor.ItemsInformation.GetRowMessage("moveindexedfile", minName, copyDirectory));
            // The file keeps its own name inside the copy directory, which is created above if it
            // does not exist yet.
            File.Move(minName,Path.Combine(copyDirectory, Path.GetFileName(minName)));

            result = true;
          }
        }
      }

      return result;
    }

	}
}
