/*
 * Drives .NET reflection from text commands: each public static int method of CInvoke takes one
 * string whose fields are split on '^', and returns a TResult cast to int while also storing it in
 * CInvoke.Result. Assemblies loaded by path are kept in a list and created objects in a fixed
 * array, both looked up by nick. GetAssembly and GetInstance report their match through the static
 * WorkAssembly and WorkInstance, so every command calls them before touching those fields. Text
 * arguments become typed values in CInstance.GetParams as null, arrays, quoted literals, existing
 * objects by nick, or values converted with the invariant culture.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace SSWorkBench
{
    /// <summary>
    /// Carries the nick that GetAssembly and GetInstance compare with ordinal string equality.
    /// </summary>
    public class CBase
    {
        public string NickName = null;

        public CBase(string name) {
            NickName = name;
        }
    } // class CBase

    /// <summary>
    /// A failed load is caught and leaves m_assembly null, which LoadAssembly checks instead of
    /// handling an exception.
    /// </summary>
    public class CAssembly: CBase {
        public string Path = null;
        public Assembly m_assembly = null;

        public CAssembly(string nick, string path):base(nick) {
            try {
                Path = path;
                m_assembly = Assembly.LoadFrom(path);
            } 
            catch (System.Exception) {
                m_assembly = null;
            }
        } // CAssembly()
    } // class CAssembly

    /// <summary>
    /// Holds one created object with its type's public methods and constructors, and keeps the last
    /// method or property value in Result.
    /// </summary>
    public class CInstance: CBase {
        public string Name = null;
        public object m_instance = null;
        public Assembly m_assembly = null;
        public Type m_type = null; 
        public MethodInfo[] m_methods = null;
        public ConstructorInfo[] m_constructors = null;
        public object Result = null;

        /// <summary>
        /// Name keeps what follows the first dot, so "A.B.C" gives "B.C" and "Calc" stays "Calc".
        /// </summary>
        public CInstance(Assembly assembly, string Nick, string Typename, string[] Args):base(Nick) {
            try {
                int p = Typename.IndexOf('.');
                if (p==-1) {
                    Name = Typename;
                } else {
                    Name = Typename.Substring(p+1);
                }
                m_assembly = assembly;
                // GetType returns null for an unknown name, so the next line throws and the catch
                // leaves m_instance null; CreateType then reports ActionCreateTypeFail and stores
                // nothing.
                m_type = m_assembly.GetType(Typename);
                m_methods = m_type.GetMethods();
                m_constructors = m_type.GetConstructors();
                // The loop does not stop at the first match, so the last constructor whose
                // parameter count matches and which converts and runs replaces any earlier object.
                // A conversion or constructor that throws jumps to the catch, and no parameterless
                // fallback is tried.
                if (Args!=null && Args.Length>0) {
                    // sort of overloading
                    foreach (ConstructorInfo cons in m_constructors) {
                        ParameterInfo[] Params = cons.GetParameters();
                        if (Params.Length==Args.Length) {
                            object[] pms = GetParams(Params, Args);
                            if (pms!=null) {
                                m_instance = cons.Invoke(pms);
                            }
                        }
                    }
                } 
                // With no arguments or no matching constructor, the type needs a public
                // parameterless constructor, otherwise this throws and the instance stays null.
                if (m_instance==null) {
                    m_instance = Activator.CreateInstance(m_type);
                }

            } catch (System.Exception) {
                m_instance = null;
            }
        } // CInstance()

        public object Invoke(string MethodName, string[] args) {
            Result = null;
            // Overloads are matched by name and argument count only, first match wins; a failed
            // conversion or call is logged and the next overload with the same name is tried.
            // When none succeeds it throws.
            foreach (MethodInfo m in m_methods) {
                try {
                    if (string.Compare(m.Name,MethodName,false,CultureInfo.InvariantCulture)==0) {
                        ParameterInfo[] Params = m.GetParameters();
                        object [] pms = null;
                        // A null args list matches only parameterless methods, and so does an
                        // empty array, in which case pms stays null for the call.
                        if ((args!=null && args.Length==Params.Length) ||
                            (args==null && Params.Length==0)) {
                            if (Params.Length>0)pms = GetParams(Params, args);
                            Result = m.Invoke(m_instance, pms);
                            return Result;
                        }
                    }
                } catch (System.Exception invokeEx) {
                    System.Diagnostics.Debug.WriteLine(invokeEx.Message);
                    Result = null;
                }
            }
            throw new MissingMethodException(m_type.FullName, MethodName);
        } // Invoke()

        /// <summary>
        /// For an ordinary property the setter has one parameter, so exactly one argument is
        /// needed. A null args throws at args.Length and is reported as ActionException. A missing
        /// or read-only property gives ActionInvokeFail.
        /// </summary>
        public TResult SetProperty(string name, string[] args) {
            TResult rt = TResult.ActionInvokeFail;
            try {
                PropertyInfo p = m_type.GetProperty(name);
                if (p!=null) {
                    if (p.CanWrite) {
                        object [] pms = null;
                        MethodInfo sm = p.GetSetMethod();
                        ParameterInfo[] Params = sm.GetParameters();
                        if (Params.Length==args.Length) {
                            if (Params.Length>0) {
                                if (Params!=null ) pms = GetParams(Params, args);
                                if (pms!=null) {
                                    p.SetValue(m_instance, pms[0], null);
                                    System.Diagnostics.Debug.WriteLine("Set Property:" + p.Name + "=" + pms[0] );
                                    rt = TResult.ActionInvokedOk;
                                } else {
                                    System.Diagnostics.Debug.WriteLine("Set Property:" + p.Name + " failed to convert parameter:" + args[0]);
                                }
                            }
                        } else {
                            System.Diagnostics.Debug.WriteLine("Set Property:" + p.Name + ", incorrect number of arguments");
                        }
                    }
                }
            } catch (System.Exception setEx) {
                System.Diagnostics.Debug.WriteLine("Set Property:"+name + " failed " + setEx.Message);
                rt = TResult.ActionException;
            }
            return rt;
        } // SetProperty()

        /// <summary>
        /// Exceptions from the getter are not caught here and reach CInvoke.GetProperty, which
        /// reports ActionException. A null value is stored as the string "null", so Result is
        /// non-null after success.
        /// </summary>
        public TResult GetProperty(string name) {
            TResult rt = TResult.ActionInvokeFail;
            PropertyInfo p = m_type.GetProperty(name);
            if (p!=null) {
                if (p.CanRead) {
                    Result = p.GetValue(m_instance,null);
                    if (Result==null) {
                        Result="null";
                    }
                    System.Diagnostics.Debug.WriteLine("Get Property:" + p.Name + " returned:" + Result );
                    rt = TResult.ActionInvokedOk;
                } else {
                    System.Diagnostics.Debug.WriteLine("Get Property:" + p.Name + ", failed no read access" );
                    rt = TResult.ActionException;
                }
            }
            return rt;
        }

        /// <summary>
        /// Looks only at the first character, so an empty argument throws IndexOutOfRangeException.
        /// </summary>
        public static bool IsLiteral(string arg) {
            if (arg[0]=='\"'||arg[0]=='\'') return true;
            return false;
        }

        /// <summary>
        /// Any comma makes an array, and GetParams tests this before quoting, so a quoted text
        /// containing a comma is also split.
        /// </summary>
        public static bool IsArray(string arg) {
            if (arg.IndexOf(',')==-1)return false;
            return true;
        }

        /// <summary>
        /// Drops the first and last characters without checking the closing quote: "'abc'" gives
        /// "abc", and a one-character argument throws.
        /// </summary>
        public static string GetLiteral(string arg) {
            return arg.Substring(1,arg.Length-2);
        }

        /// <summary>
        /// An unquoted argument equal to an existing instance nick passes that object itself,
        /// without type conversion. The shared WorkInstance is put back after the lookup.
        /// </summary>
        public object CreateParam(string arg, Type ParamType) {
            object argVal = null;
            CInstance work = CInvoke.WorkInstance;
            try {
                // A quoted argument is always converted, even when it equals an instance nick, so
                // quoting forces a value rather than an object.
                if (IsLiteral(arg))  
                    argVal = Convert.ChangeType(GetLiteral(arg), ParamType, System.Globalization.CultureInfo.InvariantCulture);
                else
                    if (CInvoke.GetInstance(arg)) argVal = CInvoke.WorkInstance.m_instance; else
                     argVal = Convert.ChangeType (arg, ParamType, System.Globalization.CultureInfo.InvariantCulture);
            } finally {
                CInvoke.WorkInstance = work;
            }
            return argVal;
        } // CreateParam()

        /// <summary>
        /// For "1,2,3" and an int[] parameter, three items are converted to int and copied into a
        /// new int[3]. If any item fails, the error is logged and null is returned as the argument.
        /// A parameter that is not an array makes GetElementType null, and the CreateInstance call
        /// below throws outside the try.
        /// </summary>
        public Array CreateArrayParam(string arg, ParameterInfo ParamInfo) {
            Array asArray = null;
            string[] av = arg.Split(',');
            if (av.Length>0) {
                Array avals = Array.CreateInstance(typeof(object),av.Length);
                Type at = ParamInfo.ParameterType;
                Type ElementType = at.GetElementType();
                asArray = Array.CreateInstance(ElementType,av.Length);
                try {
                    int i = 0;
                    foreach (string a in av) {
                     avals.SetValue(CreateParam(a,ElementType),i++);
                    }
                    // The object array collects the converted items first; Array.Copy then unboxes
                    // them into the typed element array.
                    Array.Copy(avals,asArray,avals.Length);
                } catch (System.Exception e) {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                    asArray = null;
                }
            }
            return asArray;
        } // CreateArrayParam()

        /// <summary>
        /// Returns null only when the counts differ. A case-insensitive "null" passes null, a comma
        /// marks an array, and anything else is a single value. A failed single conversion throws
        /// to the caller.
        /// </summary>
        public object[] GetParams(ParameterInfo[] Params, string[] Args) {
            object[] Objects = null;
            if (Params.Length==Args.Length) {
                Objects = new object[Args.Length];
                for (int i = 0; i<Args.Length; i++) {
                    if (string.Compare(Args[i],"null",true)==0)Objects[i]=null; else
                    if (IsArray(Args[i])) Objects[i] = CreateArrayParam(Args[i], Params[i]); else
                      Objects[i] = CreateParam(Args[i],Params[i].ParameterType);
                }
            }
            return Objects;
        } // GetParams()

    } // class CInstance

    /// <summary>
    /// Each CInvoke command returns one of these cast to int, counting up from ActionUnknown = 0.
    /// </summary>
    public enum TResult
    {
        ActionUnknown = 0,
        ActionInvokeFail,
        ActionLoadAssemblyFail,
        ActionCreateTypeFail,
        ActionFail,
        ActionSuccess,
        ActionLoadedAssemblyOk,
        ActionAssemblyExists,
        ActionCreatedType,
        ActionTypeExists,
        ActionInvokedOk,
        ActionAssemblyNotFound,
        ActionTypeNotFound,
        ActionException
    }; // enum TResult

    /// <summary>
    /// All state is static, so every command sees the same loaded assemblies and instances.
    /// </summary>
    public sealed class CInvoke
    {
        public static List<CAssembly> ss_assemblies = null;
        /// <summary>
        /// Slots 0 to ssi_count-1 are filled and kept contiguous, because CreateType appends at
        /// ssi_count and Delete shifts later entries down.
        /// </summary>
        public static CInstance[] ss_instances = null;
        public static int ssi_count = 0;
        public static FileStream LogFile = null;
        public static StreamWriter Writer = null;
        /// <summary>
        /// Outcome of the most recent command, and the same value each command returns as int.
        /// </summary>
        public static TResult Result;
        /// <summary>
        /// Set by GetInstance as its lookup result, and read by callers right after that call.
        /// </summary>
        public static CInstance WorkInstance = null;
        public static CAssembly WorkAssembly = null;


        private class CustomException : System.Exception
        {
            public CustomException(String m) : base(m){}
            public CustomException(String m, System.Exception n) : base(m,n){}
        }

        public CInvoke() {}

        /// <summary>
        /// Stops in an attached debugger. The parameter is ignored, and it returns ActionSuccess.
        /// </summary>
        public static int SSBreakPoint(string param)  {
         Debugger.Break();
         return (int)TResult.ActionSuccess;
        }

        /// <summary>
        /// Creates the list on first use, so LoadAssembly can add to it after this call. A miss
        /// leaves WorkAssembly unchanged, unlike GetInstance, which clears WorkInstance.
        /// </summary>
        public static bool GetAssembly(string nick) {
            if (ss_assemblies==null) {
                ss_assemblies = new List<CAssembly>();
            }
            if (ss_assemblies.Count>0) {
                foreach (CAssembly a in ss_assemblies) {
                    if (a.NickName==nick) {
                        WorkAssembly=a;
                        return true;
                    } 
                }
            }
            return false;
        } // GetAssembly()

        /// <summary>
        /// Clears WorkInstance first, so a miss leaves it null, and creates the table on first use.
        /// The nick is also echoed to the console.
        /// </summary>
        public static bool GetInstance(string nick) {
            WorkInstance = null;
            Console.WriteLine("find " + nick);
            if (ss_instances==null) {
                // The table is fixed at 100 slots; CreateType stores without a bound check, so a
                // 101st instance throws, is reported as ActionFail and is not counted.
                ss_instances = new CInstance[100];
                for (int i = 0; i<100; i++) {
                    ss_instances[i]=null;
                }
            }
            
            for (int i = 0; i<ssi_count; i++) {
                CInstance instance = ss_instances[i];
                if (instance.NickName == nick) {
                    WorkInstance = instance;
                    return true;
                }
            }
            return false;
        } // GetInstance()

        /// <summary>
        /// Empty fields are kept and nothing is trimmed, so "a^^b" yields "a", "" and "b".
        /// </summary>
        public static string[] Split(string command) {
            char[] c = {'^'};
            return command.Split(c);
        }
         /// <summary>
         /// Format is nick^path. Fewer than two fields throws out of this method, since it has no
         /// try. An existing nick returns ActionAssemblyExists without loading again, even for
         /// another path.
         /// </summary>
         public static int LoadAssembly(string arg) {
             Result = TResult.ActionFail;
             string[] args = Split(arg);
             string nick = args[0];
             string path = args[1];
             Result = TResult.ActionAssemblyExists;
             // This call also creates the list that the Add below needs.
             if (!GetAssembly(nick)) {
                Result = TResult.ActionLoadAssemblyFail;
                CAssembly ass = new CAssembly(nick, path);
                if (ass.m_assembly!=null) {
                   Result = TResult.ActionLoadedAssemblyOk;
                   ss_assemblies.Add(ass);
                }
             }
             return (int)Result;
         }

         /// <summary>
         /// Needs at least four fields, assemblyNick^instanceNick^TypeName^field, and fields from
         /// the fifth on become constructor arguments. For example, "lib^obj^NS.Calc^x^5" gives
         /// Args ["5"]. Too few fields throws and is reported as ActionFail.
         /// </summary>
         public static int CreateType(string Command) {
            try {
                Result = TResult.ActionAssemblyNotFound;
                string[] args = Split(Command);
                string aNick = args[0];
                string Nick= args[1];
                string Type= args[2];
                string Method = args[3];
                string[] Args = null;
                if (args.Length-4>0) {
                    Args = new string[args.Length-4];
                    Array.Copy(args,4,Args,0,Args.Length);
                }
                if (GetAssembly(aNick)) {
                    Result = TResult.ActionTypeExists;
                    // A nick already in the table gives ActionTypeExists and creates nothing.
                    if (!GetInstance(Nick)) {
                        CInstance newinst = new CInstance(WorkAssembly.m_assembly,Nick, Type, Args);
                        Result = TResult.ActionCreateTypeFail;
                        if (newinst.m_instance!=null) {
                            Result = TResult.ActionCreatedType;
                            ss_instances[ssi_count] = newinst;
                            ssi_count++;
                        }
                    }
                } 
            } catch (System.Exception) {
                Result = TResult.ActionFail;
            }
            return (int)Result;
         } // CreateType()
        
         /// <summary>
         /// Format is assemblyNick^instanceNick^property. The assembly nick must exist, but the
         /// instance is found by nick alone. The value ends up in WorkInstance.Result, and only the
         /// status is returned.
         /// </summary>
         public static int GetProperty(string command) {
             try {
                Result = TResult.ActionInvokeFail;
                string[] args = Split(command);
                string aNick = args[0];
                string tNick = args[1];
                string pName = args[2];
                if (GetAssembly(aNick)) {
                    if (GetInstance(tNick)) {
                        Result = WorkInstance.GetProperty(pName);
                    }
                }
             } catch (System.Exception) {
                Result = TResult.ActionException;
             }
             return (int)Result;
         }

         /// <summary>
         /// Format is assemblyNick^instanceNick^property^field^value. For example,
         /// "lib^obj^Count^-^7" converts "7" to the property's type and assigns it.
         /// </summary>
         public static int SetProperty(string command) {
             try {
                Result = TResult.ActionInvokeFail;
                string[] args = Split(command);
                string aNick = args[0];
                string tNick = args[1];
                string pName = args[2];
                string pArgs = args[3];
                string[] Args = null;
                if (args.Length-4>0) {
                    Args = new string[args.Length-4];
                    Array.Copy(args,4,Args,0,Args.Length);
                }
                if (GetAssembly(aNick)) {
                    if (GetInstance(tNick)) {
                        Result = WorkInstance.SetProperty(pName, Args);
                    }
                }
             } catch (System.Exception) {
                Result = TResult.ActionException;
             }
             return (int)Result;
         }

         /// <summary>
         /// Format as SetProperty with the fourth field skipped. Reports ActionException when no
         /// method matched or the call failed; the return value stays in WorkInstance.Result.
         /// </summary>
         public static int Invoke(string command) {
                try {
                    Result = TResult.ActionInvokeFail;
                    string[] args = Split(command);
                    string aNick = args[0];
                    string tNick = args[1];
                    string mName = args[2];
                    string mArgs = args[3];
                    string[] Args = null;
                    if (args.Length-4>0) {
                        Args = new string[args.Length-4];
                        Array.Copy(args,4,Args,0,Args.Length);
                    }
                    if (GetAssembly(aNick)) {
                       if (GetInstance(tNick)) {
                           WorkInstance.Invoke(mName,Args);
                           Result = TResult.ActionInvokedOk;
                       }
                    }
                } catch (System.Exception) {
                    Result = TResult.ActionException;
                }
                return (int)Result;
         } // Invoke()

         /// <summary>
         /// Ignores its argument and clears every instance. Loaded assemblies stay in their list.
         /// </summary>
         public static int Reset(string Command) {
             return Delete("*");
         }

         /// <summary>
         /// With [a,b,c] and "b", slot 1 is cleared at i=1, c moves into slot 1 at i=2, and the
         /// count goes from 3 to 2. Once found, later entries are only shifted and not compared. An
         /// unknown nick changes nothing, and ActionSuccess is returned in every case.
         /// </summary>
         public static int Delete(string Command) {
             bool found = false;
             for (int i = 0; i<ssi_count; i++) {
                 if (found) {
                        ss_instances[i-1]=ss_instances[i];
                        ss_instances[i]=null;
                 } else
                 if (Command=="*") {
                     ss_instances[i]=null;
                 } else 
                 if (ss_instances[i].NickName==Command) {
                     ss_instances[i]=null;
                     found = true;
                 }
             }
             // "*" has already cleared each used slot, so only the count needs resetting.
             if (Command=="*") {
                 ssi_count = 0;
             } else
             if (found) {
                 ssi_count--;
             }
             return (int)TResult.ActionSuccess;
         }

    } // class CInvoke
} // namespace SSWorkBench
