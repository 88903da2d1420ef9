/*
 * Writes leveled log lines to a list of listeners, tagging each line with a timestamp, a thread id
 * and the calling method. Each public level method forwards to the private WriteLine. WriteLine
 * first checks whether any listener accepts the level, then formats the arguments and walks the
 * stack to a set depth to find the caller. It builds a "Type::Method{signature}" string with the
 * FriendlyTypeName helpers and hands the line to each listener whose threshold the level reaches.
 * The default depth assumes exactly one public method between the caller and WriteLine.
 */
namespace NotificationApp.Logger;


using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;


public class hpLog
{
    /// <summary>
    /// Read on every write; with an empty list nothing is logged. A listener gets a line when the
    /// level is at or above its Level.
    /// </summary>
    public List<LogListener> Listeners = new();

    /// <summary>
    /// Frame index in WriteLine's stack trace: 0 is WriteLine, 1 is the public level method, and 2
    /// is the code that called it.
    /// </summary>
    private int m_nStackLevel = 2;


    #region PUBLIC STUFF


    /// <summary>
    /// Conditional("TRACE") makes the compiler drop calls to this method, arguments included, from
    /// code built without TRACE defined. NoInlining keeps this method as its own stack frame, which
    /// the fixed frame depth in WriteLine relies on. The same attributes hold for every level
    /// method below.
    /// </summary>
    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceIn(string value)
    {
        WriteLine(Level.TraceIn, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceIn(string value, params object[] objects)
    {
        WriteLine(Level.TraceIn, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceIn()
    {
        // An empty message, so only the caller details mark the entry.
        WriteLine(Level.TraceIn, "");
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceOut(string value)
    {
        WriteLine(Level.TraceOut, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceOut(string value, params object[] objects)
    {
        WriteLine(Level.TraceOut, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void TraceOut()
    {
        WriteLine(Level.TraceOut, "");
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Verbose(string value)
    {
        WriteLine(Level.Verbose, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Verbose(string value, params object[] objects)
    {
        WriteLine(Level.Verbose, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Information(string value)
    {
        WriteLine(Level.Information, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Information(string value, params object[] objects)
    {
        WriteLine(Level.Information, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Warning(string value)
    {
        WriteLine(Level.Warning, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Warning(string value, params object[] objects)
    {
        WriteLine(Level.Warning, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Error(string value)
    {
        WriteLine(Level.Error, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Error(string value, params object[] objects)
    {
        WriteLine(Level.Error, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Diag(string value)
    {
        WriteLine(Level.Diag, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Diag(string value, params object[] objects)
    {
        WriteLine(Level.Diag, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void SuccessAudit(string value)
    {
        WriteLine(Level.SuccessAudit, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void SuccessAudit(string value, params object[] objects)
    {
        WriteLine(Level.SuccessAudit, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void FailureAudit(string value)
    {
        WriteLine(Level.FailureAudit, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void FailureAudit(string value, params object[] objects)
    {
        WriteLine(Level.FailureAudit, value, objects);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Critical(string value)
    {
        WriteLine(Level.Critical, value);
    }


    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Critical(string value, params object[] objects)
    {
        WriteLine(Level.Critical, value, objects);
    }


    /// <summary>
    /// ex must not be null, since ex.Message is read directly. The combined message, exception
    /// message and stack trace are logged at Critical. The objects are formatted into all of that
    /// text, so braces inside the exception text can trigger the mismatch marker.
    /// </summary>
    [Conditional("TRACE"), MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    public void Exception(Exception ex, string friendlyMessage = "VELLANEX Exception", params object[] objects)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(friendlyMessage);
        sb.AppendLine(ex.Message);
        sb.Append(ex.StackTrace);

        WriteLine(Level.Critical, sb.ToString(), objects);
    }


    /// <summary>
    /// Accepts only 1 to 5; other values leave the current depth unchanged and return false.
    /// Setting 3, for example, reports the caller's caller instead of the direct caller.
    /// </summary>
    public bool SetStackLevel(int nLevel)
    {
        bool bRetVal = false;

        if (nLevel >= 1 && nLevel <= 5)
        {
            m_nStackLevel = nLevel;
            bRetVal = true;
        }
        return bRetVal;
    }


    #endregion

    #region PRIVATE STUFF


    /// <summary>
    /// Maps a type to its C# keyword where one is listed and recurses for arrays, by-ref and
    /// pointer types: int[] gives "int[]" and a ref string parameter gives "string&amp;". Unlisted
    /// types such as decimal fall back to FullName, giving "System.Decimal".
    /// </summary>
    private static string FriendlyTypeName(Type type)
    {
        if (type == null)
        {
            throw new ArgumentNullException();
        }

        string strRetVal;
        if (type.IsArray)
        {
            strRetVal = FriendlyTypeName(type.GetElementType()) + "[]";
        }
        else if (type.IsByRef)
        {
            strRetVal = FriendlyTypeName(type.GetElementType()) + "&";
        }
        else if (type.IsPointer)
        {
            strRetVal = FriendlyTypeName(type.GetElementType()) + "*";
        }
        else if (type == typeof(void))
        {
            strRetVal = "void";
        }
        else if (type == typeof(string))
        {
            strRetVal = "string";
        }
        else if (type == typeof(char))
        {
            strRetVal = "char";
        }
        else if (type == typeof(bool))
        {
            strRetVal = "bool";
        }
        else if (type == typeof(sbyte))
        {
            strRetVal = "sbyte";
        }
        else if (type == typeof(short))
        {
            strRetVal = "short";
        }
        else if (type == typeof(int))
        {
            strRetVal = "int";
        }
        else if (type == typeof(long))
        {
            strRetVal = "long";
        }
        else if (type == typeof(byte))
        {
            strRetVal = "byte";
        }
        else if (type == typeof(ushort))
        {
            strRetVal = "ushort";
        }
        else if (type == typeof(uint))
        {
            strRetVal = "uint";
        }
        else if (type == typeof(ulong))
        {
            strRetVal = "ulong";
        }
        else if (type == typeof(IntPtr))
        {
            strRetVal = "IntPtr";
        }
        else if (type == typeof(UIntPtr))
        {
            strRetVal = "UIntPtr";
        }
        else if (type == typeof(float))
        {
            strRetVal = "float";
        }
        else if (type == typeof(double))
        {
            strRetVal = "double";
        }
        else if (type == typeof(object))
        {
            strRetVal = "object";
        }
        else
        {
            strRetVal = type.FullName;
        }
        return strRetVal;
    }


    /// <summary>
    /// Joins the parameter types with commas and no spaces, so (string s, int[] a) gives
    /// "string,int[]". A method with no parameters gives an empty string.
    /// </summary>
    private static string FriendlyArgumentList(ParameterInfo[] args)
    {
        string strRetVal = string.Empty;

        if (args == null)
        {
            throw new ArgumentNullException();
        }

        foreach (ParameterInfo pi in args)
        {
            if (strRetVal.Length > 0)
            {
                strRetVal += ",";
            }

            strRetVal += FriendlyTypeName(pi.ParameterType);
        }

        return strRetVal;
    }


    /// <summary>
    /// Only a MethodInfo gets a signature, of the form "return(args)". Constructors and other
    /// MethodBase kinds return null, which ends up as empty braces in the caller string.
    /// </summary>
    private static string MethodSignature(MethodBase methodBase)
    {
        string strRetVal = null;

        if (methodBase == null)
        {
            throw new ArgumentNullException();
        }

        if (methodBase is MethodInfo)
        {
            MethodInfo mi = (MethodInfo)methodBase;

            strRetVal = FriendlyTypeName(mi.ReturnType) + "(" + FriendlyArgumentList(methodBase.GetParameters()) + ")";
        }

        return strRetVal;
    }


    /// <summary>
    /// Synchronized locks on this instance, so concurrent calls through this logger run one at a
    /// time, listener writes included.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization | MethodImplOptions.Synchronized)]
    private void WriteLine(Level level, string value, params object[] objects)
    {
        //check this level is enabled by at least one
        bool bLogged = false;
        foreach (LogListener listener in Listeners)
        {
            if (level >= listener.Level)
            {
                bLogged = true;
                break;
            }
        }

        // Skipping here avoids formatting and the stack walk when no listener would take the line.
        if (bLogged)
        {
            //format if there are values
            try
            {
                // Without arguments the value is left as it is, so braces in a plain message are
                // kept literally.
                if (objects != null && objects.Length > 0)
                {
                    value = string.Format(value, objects);
                }
            }
            catch
            {
                // A format failure still logs the line, with the marker in front. A null value
                // passed with arguments also ends up here, leaving only the marker.
                value = "*** MISMATCHED {}'s and args *** " + value;
            }

            //set the defaults   
            string strCaller;
            // Taken once so that every listener gets the same timestamp and thread id for this
            // line.
            DateTime dNow = DateTime.Now;
            int iThreadId = Helper.NativeMethods.GetCurrentThreadId();


            //get the caller's details so we can trace it down the stack
            StackTrace stackTrace = new StackTrace();
            // Uses the configured depth when the stack is deep enough, otherwise the outermost
            // frame; with only two frames and a depth of 2, frame 1 is used.
            StackFrame stackFrame = stackTrace.GetFrame(stackTrace.FrameCount > m_nStackLevel ? m_nStackLevel : stackTrace.FrameCount - 1);
            MethodBase methodBase = stackFrame.GetMethod();

            //format the caller details for logging
            strCaller = methodBase.ReflectedType?.Name + "::" + methodBase.Name;
            // A caller from an assembly other than the entry assembly gets its assembly name in
            // brackets in front, e.g. "[Lib]Bar::Foo".
            if (Assembly.GetEntryAssembly() != methodBase.ReflectedType?.Assembly)
            {
                strCaller = "[" + methodBase.ReflectedType?.Assembly?.GetName().Name + "]" + strCaller;
            }
            // For example, int Foo(string, int[]) in class Bar of the entry assembly gives
            // "Bar::Foo{int(string,int[])}".
            strCaller = strCaller + "{" + MethodSignature(methodBase) + "}";


            foreach (LogListener listener in Listeners)
            {
                // The same threshold test as above, now applied to each listener in turn.
                if (level >= listener.Level)
                {
                    listener.WriteLine(level, dNow, iThreadId, strCaller, value);
                }
            }
        }
    }


    #endregion
}
