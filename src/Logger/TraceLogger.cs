/*
 * Writes a comma-separated trace log of named values to a date-named file in the web application's
 * current folder. When isActive is true, the constructor opens the file and writes a two-line
 * header. LogAction then appends one line per call, stamped with the time and the current Windows
 * identity. Dispose writes a blank line, flushes and closes the file. When isActive is false, no
 * file is opened and LogAction does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Web;

namespace SitePermissions.Logger
{
  	public class TraceLogger : IDisposable
  	{
      private bool disposed = false;
      
      protected StreamWriter _logwriter = null;
      protected FileStream _fs = null;
      
	    /// <summary>
	    /// Field initialisers run before the constructor body, so HttpContext.Current must exist at
	    /// construction time, and the constructor always opens this default path and file name;
	    /// setting TraceLogPath, TraceLogFile or TraceLogAppend later does not reopen the file.
	    /// </summary>
	    private string m_logpath = HttpContext.Current.Server.MapPath(".");
	    /// <summary>
	    /// Slashes and backslashes in the short date become hyphens so that the date can serve as a
	    /// file name.
	    /// </summary>
	    private string m_logfile = DateTime.Now.ToShortDateString().Replace(@"/", "-").Replace(@"\", "-") + ".log";
	    private bool m_appendfile = true;
	    private bool m_logging = true;
	    
      public string TraceLogPath
      {
        get { return m_logpath; }
		    set {	if (value != null) m_logpath = value; }
      }
      
      public string TraceLogFile
      {
        get { return m_logfile; }
		    set {	if (value != null) m_logfile = value; }
      }
      
      public bool TraceLogAppend
      {
        get { return m_appendfile; }
		    set { m_appendfile = value; }
      }
  	
  	  public bool TraceLogActive
  	  {
        get { return m_logging; }
		    set { m_logging = value; }
  	  }
  	  
  	  /// <summary>
  	  /// Being private forces callers to state through the other constructor whether the log is
  	  /// active.
  	  /// </summary>
  	  private TraceLogger()
      {
      }

      public TraceLogger(bool isActive)
      {
	      if (isActive)
	      {
  		    string logfile = string.Format(@"{0}/{1}", m_logpath, m_logfile);
		      FileAccess fsfileaccess = FileAccess.Write;
		      if (m_appendfile)
		        _fs = new FileStream(logfile, FileMode.Append, fsfileaccess, FileShare.None);
		      else
		        _fs = new FileStream(logfile, FileMode.OpenOrCreate, fsfileaccess, FileShare.None);
		        
          _logwriter   = new StreamWriter(_fs);
          
          if (_logwriter != null)
          {
            _logwriter.WriteLine("[Trace Log Entry] ({0})", logfile);
            _logwriter.WriteLine("Log Time, Name, Value, Security Principal");
          }
          else
            throw new System.UnauthorizedAccessException(string.Format("Trace Logger cannot create logfile {0}", logfile));
        }
      }

      public void LogAction(string Name, string Value)
      {                
	      // The writer is null when the logger was built inactive, and TraceLogActive can pause
	      // writing to a file that is already open.
	      if ((_logwriter != null) && m_logging)
	      {
          WindowsIdentity _ident = WindowsIdentity.GetCurrent();
          // Field order matches the header line written by the constructor.
          _logwriter.WriteLine("{0}, {1}, {2}, {3} [{4}]", DateTime.Now.ToLongTimeString(), Name, Value, _ident.Name, _ident.AuthenticationType);
        }
      }

  	  public void Dispose()
  	  {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

	    protected virtual void Dispose(bool disposing)
	    {
        if(!disposed)
        {
	        if(_logwriter != null)
	        {
	          _logwriter.Write("\r\n");
	          _logwriter.Flush();
	          _logwriter.Close();
          }
          
	        if(disposing)
	        {
	          // Closing the StreamWriter also closes _fs, so the CanWrite check skips a stream
	          // that is already closed.
	          if ((_fs != null) && (_fs.CanWrite))
	          {
	            _fs.Flush();
	            _fs.Close();
	          }
          }
        }
        
        disposed = true;
      }
    }
}
