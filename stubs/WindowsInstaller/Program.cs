// Stand-in for Windows Installer (msiexec and its custom action server), the host that loads both parts.
// It starts a managed custom action through DTF's own CustomActionProxy.InvokeCustomAction and answers
// the MSI calls that come back through DTF's remoting delegate: session properties, records and messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace WindowsInstaller
{
    public static class Program
    {
        private const int SessionHandle = 1;
        private const int VT_EMPTY = 0;
        private const int VT_I4 = 3;
        private const int VT_LPWSTR = 31;
        private static readonly int FieldSize = 2 * IntPtr.Size;
        private static readonly IntPtr Response = Marshal.AllocHGlobal(4 * FieldSize);
        private static readonly Dictionary<int, object[]> Records = new Dictionary<int, object[]>();
        private static IntPtr _responseString;
        private static int _lastHandle = SessionHandle;
        private static Delegate _remotingDelegate;
        private static Dictionary<string, string> _properties;
        private static List<string> _propertiesSet;
        private static TextWriter _output;

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: WindowsInstaller.exe <Assembly!Namespace.Class.Method> [NAME=VALUE ...]");
                return 1;
            }
            var properties = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            return Run(args[0], properties, Console.Out) == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        ///     Starts one custom action on a session holding the given properties, as the custom action server does,
        ///     writes each message it sends, then each property it set and its result.
        /// </summary>
        public static ActionResult Run(string entryPoint, IDictionary<string, string> properties, TextWriter output)
        {
            _output = output;
            _properties = new Dictionary<string, string>(properties);
            _propertiesSet = new List<string>();
            Records.Clear();

            var dtf = typeof(Session).Assembly;
            var delegateType = dtf.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke");
            _remotingDelegate = Delegate.CreateDelegate(delegateType, typeof(Program).GetMethod("RemoteInvoke"));
            var invoke = dtf.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy")
                .GetMethod("InvokeCustomAction", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var result = (ActionResult)(int)invoke.Invoke(null, new object[]
            {
                SessionHandle, entryPoint, Marshal.GetFunctionPointerForDelegate(_remotingDelegate)
            });

            foreach (var name in _propertiesSet)
            {
                output.WriteLine(name + "=" + _properties[name]);
            }
            output.WriteLine("ActionResult: " + result);
            return result;
        }

        /// <summary>
        ///     Answers one MSI function call of the action, with DTF's request and response blocks.
        /// </summary>
        public static void RemoteInvoke(int id, IntPtr request, out IntPtr response)
        {
            var result = 0;
            string value = null;
            switch (id)
            {
                case 1: // MsiCloseHandle
                    Records.Remove(ReadInt(request, 0));
                    break;
                case 2: // MsiCreateRecord
                    result = ++_lastHandle;
                    Records[result] = new object[ReadInt(request, 0) + 1];
                    break;
                // This stub always answers handle 0 for MsiGetLastErrorRecord and false for
                // MsiGetMode, whatever mode is asked. Windows Installer returns the last error
                // record, if there is one, and the session's actual run mode.
                case 16: // MsiGetLastErrorRecord: none
                case 17: // MsiGetMode: not scheduled, rollback or commit
                    break;
                case 18: // MsiGetProperty
                    _properties.TryGetValue(ReadString(request, 1), out value);
                    value = value ?? "";
                    break;
                case 22: // MsiProcessMessage
                    result = ProcessMessage(ReadInt(request, 1), Records[ReadInt(request, 2)]);
                    break;
                case 25: // MsiRecordGetFieldCount
                    result = Records[ReadInt(request, 0)].Length - 1;
                    break;
                case 30: // MsiRecordSetInteger
                    Records[ReadInt(request, 0)][ReadInt(request, 1)] = ReadInt(request, 2);
                    break;
                case 32: // MsiRecordSetString
                    Records[ReadInt(request, 0)][ReadInt(request, 1)] = ReadString(request, 2);
                    break;
                case 39: // MsiSetProperty
                    var name = ReadString(request, 1);
                    _properties[name] = ReadString(request, 2);
                    if (!_propertiesSet.Contains(name))
                    {
                        _propertiesSet.Add(name);
                    }
                    break;
                // Any MSI function not handled above throws here, while Windows Installer answers
                // its whole API. An action calling another function fails only under this stub.
                default:
                    throw new NotSupportedException("MSI function " + id + " is not answered by this stand-in.");
            }

            Marshal.FreeHGlobal(_responseString);
            _responseString = value == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(value);
            for (var field = 0; field < 4; field++)
            {
                Marshal.WriteInt32(Response, field * FieldSize, VT_EMPTY);
            }
            Marshal.WriteInt32(Response, 0, VT_I4);
            Marshal.WriteInt32(Response, IntPtr.Size, result);
            if (value != null)
            {
                Marshal.WriteInt32(Response, FieldSize, VT_LPWSTR);
                Marshal.WriteIntPtr(Response, FieldSize + IntPtr.Size, _responseString);
            }
            response = Response;
        }

        private static int ProcessMessage(int messageType, object[] record)
        {
            var type = (InstallMessage)(messageType & unchecked((int)0xFF000000));
            var fields = record[0] != null ? record.Take(1) : record.Skip(1);
            _output.WriteLine(type + ": " + string.Join("; ", fields));
            // Every message is answered OK here, whatever its type, while Windows Installer's
            // answer depends on the message and on the user interface level.
            return (int)MessageResult.OK;
        }

        private static int ReadInt(IntPtr request, int field)
        {
            return Marshal.ReadInt32(request, field * FieldSize + IntPtr.Size);
        }

        private static string ReadString(IntPtr request, int field)
        {
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(request, field * FieldSize + IntPtr.Size));
        }
    }
}
