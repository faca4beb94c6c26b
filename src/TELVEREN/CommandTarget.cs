// --------以下为命令行支持-------------。

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

namespace TELVEREN
{
    /////////////////////////////////////////////////////////////////////////////////////
    // 用于响应命令的对象。可以带状态。
    // 命令格式：
    // <command> [arg [=default ] ...] ：其中<>表示必选，[]表示可选。
    // 类型仅支持string和int。
    //
    // 命令必须以cmd_开头，用下划线'_'分隔命令名中的单词。
    // 一个例子 比如 ：
    //     cmd_com12_hello(int a, int b = 3)
    // 可以用完整名com12_hello、名字前缀（如com12）或各单词首字母（ch）调用。
    // 输入：
    //   ch 4 5
    // 调用com12_hello(a=4, b=5);
    // 输入：
    //   ch 4
    // 则调用com12_hello(a=4, b=3);  b使用了默认值。
    //

    public class CommandTarget: TextWriter
    {
        /// <summary>
        /// Transport the target talks through: all output goes to SendText by way of SendToClient,
        /// and cmd_bye calls Close.
        /// </summary>
        public interface Comm
        {
            string GetName(); // 通信类型或口令。
            void SendText(string text);
            void Close(); // 关闭通信。
        }

        /// <summary>
        /// Stays null until BindComm, and GetName, SendToClient and cmd_bye use it directly, so
        /// BindComm must come before any command or write.
        /// </summary>
        private Comm comm;

        public static string Prompt = "Shell> ";
        public static string Pwd = "Pwd: ";

        /// <summary>
        /// Lines matched here still go to ProcessCommand while code-compile mode is on, so the user
        /// can switch the mode off or leave.
        /// </summary>
        public System.Collections.Generic.HashSet<string> runInCodeCommand = new System.Collections.Generic.HashSet<string>(); // 包含下面的命令。

        /// <summary>
        /// Registers ".", "bye", "cc" and "help" so these commands stay reachable when every other
        /// line goes to RunCode.
        /// </summary>
        public CommandTarget() {
            comm = null;
            RegisterCommandToRunCodeMode(".");
            RegisterCommandToRunCodeMode("bye");
            RegisterCommandToRunCodeMode("cc");
            RegisterCommandToRunCodeMode("help");
        }

        // cmdName不带前级空格部分。带空格部分请使用带_的方式。
        protected void RegisterCommandToRunCodeMode(string cmd) {
            runInCodeCommand.Add(cmd);
        }

        /// <summary>
        /// Matches the whole line first, then its first word split on spaces only,
        /// case-sensitively; for example "cc off" is not in the set but its first word "cc" is, so
        /// it returns true.
        /// </summary>
        protected virtual bool IsRunInCodeMode(string cmd) {
            if (runInCodeCommand.Contains(cmd)) {
                return true;
            }
            string[] parts = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1 && runInCodeCommand.Contains(parts[0])) {
                return true;
            }
            return false;
        }

        public void BindComm(Comm comm)
        {
            this.comm = comm;
        }

        public string GetName()
        {
            return comm.GetName();
        }

        // 会调用至每一个cmd_*，要注意。

        public void ProcessCommand(string cmd)
        {
            // 解析命令行。
            List<string> args = new List<string>();
            {
                // Tokenizer: whitespace outside double quotes ends a token, quote marks toggle
                // quoting and are dropped, and a backslash takes the next character; for example
                // say "a b" x\ty gives ["say", "a b", "x<tab>y"], and "" alone gives one empty
                // token.
                int pos = 0;
                while (true) {
                    while (pos < cmd.Length && char.IsWhiteSpace(cmd[pos])) {
                        ++pos;
                    }
                    if (pos >= cmd.Length) { break; }
                    StringBuilder sb = new StringBuilder();
                    bool quoting = false;
                    while (pos < cmd.Length) {
                        char c = cmd[pos];
                        if (c == '\\') {
                            ++pos;
                            if (pos >= cmd.Length) {
                                // A backslash at the very end of the line is dropped and the token
                                // ends.
                                break;
                            }
                            switch (cmd[pos]) {
                                case 'r': c = '\r'; break;
                                case 'n': c = '\n'; break;
                                case 't': c = '\t'; break;
                                case '\\': c = '\\'; break;
                                case '\"': c = '\"'; break;
                                default: c = cmd[pos]; break;
                            }
                            sb.Append(c);
                            ++pos;
                        }
                        else if (c == '"') {
                            quoting = !quoting;
                            ++pos;
                        }
                        else {
                            if (!quoting) {
                                // The whitespace that ends a token is consumed here, so the outer
                                // loop resumes at the next character.
                                if (char.IsWhiteSpace(c)) {
                                    ++pos;
                                    break;
                                }
                            }
                            sb.Append(c);
                            ++pos;
                        }
                    }
                    args.Add(sb.ToString());
                }
            }

            // 查找方法。
            if (args.Count == 0) { return; }
            
            // . = bye，快捷操作。
            if (args[0] == ".") { args[0] = "bye"; }

            // Names are lowercased before lookup, so a cmd_ method with upper-case letters can't
            // be found by its exact name; GetType() gives the runtime type, so public cmd_ methods
            // of subclasses count as commands.
            string methodName = "cmd_" + args[0].ToLower();
            int methodArgs = args.Count - 1;
            var method = GetType().GetMethod(methodName);
            if (method == null) {
                // 查找类似的命令。
                method = LookupSimilarCommand(args[0].ToLower());
                if (method == null) {
                    SendToClient(string.Format("Bad command: {0}.\n", args[0]));
                    return;
                }
            }

            // 设置方法参数。
            var pars = method.GetParameters();
            // Extra tokens are rejected, while fewer tokens than parameters are allowed only where
            // the parameters are optional.
            if(pars.Length < methodArgs)
            {
                SendToClient(string.Format("Too many arguments {0} to command: {1}.\n", methodArgs, args[0]));
                return;
            }

            // Example: "test 7" against cmd_test(int n, string s="def") gives methodArgs 1; n
            // parses to 7, s takes its default "def", and the reply is "n = 7, s = def".
            object[] funcArgs = new object[pars.Length];
            for(int i = 0; i < pars.Length; ++i)
            {
                var par = pars[i];
                if(i >= methodArgs)
                {
                    // 缺参数的情况。
                    if(!par.IsOptional)
                    {
                        SendToClient(string.Format("Missed argument {0} for command: {1}.\n", i + 1, args[0]));
                        return;
                    }
                    funcArgs[i] = par.DefaultValue;
                    continue;
                }
                string arg = args[i + 1];

                if (par.ParameterType == typeof(string))
                {
                    funcArgs[i] = arg;
                } else if(par.ParameterType == typeof(int)) 
                {
                    int argValue;
                    // A non-numeric token such as "abc" stops the command, and the message gives
                    // its 1-based argument position.
                    if(!int.TryParse(arg, out argValue))
                    {
                        SendToClient(string.Format("Bad int argument {0} for command: {1}, got {2}.\n", i + 1, args[0], arg));
                        return;
                    }
                    funcArgs[i] = argValue;
                } else
                {
                    // Only raised when a token is supplied for a parameter that is neither string
                    // nor int; omitted optional parameters of other types take their default
                    // first.
                    throw new Exception(string.Format("Bad type of argument {0} for command {1}.", i + 1, args[0]));
                }
            }

            // 运行。
            method.Invoke(this, funcArgs);
        }

        /// <summary>
        /// A method matches when its name after "cmd_" is strictly longer than cmd and starts with
        /// it, or when its initials equal cmd; for cmd_com12_hello, "com12" matches by prefix and
        /// "ch" by initials. The first second match sends an ambiguity message naming both
        /// candidates and returns null.
        /// </summary>
        private MethodInfo LookupSimilarCommand(string cmd)
        {
            MethodInfo found = null;
            foreach (MethodInfo method in GetType().GetMethods())
            {
                string name = method.Name;
                if (!name.StartsWith("cmd_")) {
                    continue;  // 过滤掉无关函数。
                }
                name = name.Substring(4);
                MethodInfo cur = null;
                // Requires a strictly longer name because an exact match was already tried with
                // GetMethod.
                if (name.Length > cmd.Length && name.Substring(0, cmd.Length) == cmd)
                {
                    cur = method;
                }else
                {
                    // Initials are the first character plus each character after an underscore;
                    // the loop stops before the last character, so a trailing underscore adds
                    // nothing.
                    string sn = "" + name[0];
                    for(int i = 1; i < name.Length - 1; ++i)
                    {
                        if(name[i] == '_')
                        {
                            sn += name[i + 1];
                        }
                    }
                    if(sn == cmd)
                    {
                        cur = method;
                    }
                }

                if(cur != null)
                {
                    if(found != null)
                    {
                        SendToClient(string.Format("Ambguous command: {0} candidated: {1}, {2}\n", cmd, found.Name.Substring(4), cur.Name.Substring(4)));
                        return null;
                    }
                    found = cur;
                }
            }
            return found;
        }

        public void SendToClient(string msg) {
            comm.SendText(msg);
        }

        #region 内置命令

        // 这些函数被实现为命令时是需要加cmd_前级。
        public void cmd_bye()
        {
            // The farewell is sent before Close so it goes out while the comm is still open.
            SendToClient("Bye.\n");
            comm.Close();
        }

        public void cmd_test(int n, string s="def")
        {
            SendToClient(string.Format("n = {0}, s = {1}\n", n, s));
        }

        public void cmd_help()
        {
            var sb = new StringBuilder();
            sb.Append("Command list:\n");
            // Commands are padded to 20 columns, and each parameter is listed by name, optional
            // ones with their default; for example cmd_test shows "test" then "n s[=def] ".
            sb.Append(string.Format("{0,-20}: {1}\n", "[Command Name]", "[Arguments]"));
            var methods = GetType().GetMethods();
            Array.Sort(methods, (MethodInfo m1, MethodInfo m2) =>
            {
                return        string.Compare(m1.Name, m2.Name);
            });
            foreach (var method in methods)
            {
                if (!method.Name.StartsWith("cmd_"))
                {
                    continue;  // 过滤掉无关函数。
                }
                var cmd = method.Name.Substring(4);
                sb.Append(string.Format("{0,-20}: ", cmd));
                foreach (var arg in method.GetParameters())
                {
                    sb.Append(arg.Name);
                    if (arg.IsOptional)
                    {
                        sb.AppendFormat("[={0}]", arg.DefaultValue);
                    }
                    sb.Append(" ");
                }
                sb.Append("\n");
            }
            SendToClient(sb.ToString());
        }

        /// <summary>
        /// When true, OnCommand passes lines to RunCode unless IsRunInCodeMode accepts them.
        /// </summary>
        private bool codeCompileOn = false;

        private void ShowCodeSwitch() {
            SendToClient(string.Format("CodeCompile:{0}\n", codeCompileOn));
        }

        public void cmd_cc(string status = "") {
            switch (status.ToLower()) {
            case "on": codeCompileOn = true; break;
            case "off": codeCompileOn = false; break;
            default: ShowCodeSwitch(); break;
            }
        }

        #endregion

        public virtual void OnClientConnected()
        {
        }

        public virtual void OnClientDisconnected()
        {
        }

        /// <summary>
        /// Does nothing here, so with code mode on, unregistered lines are ignored unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual void RunCode(string command)
        {
        }

        /// <summary>
        /// Entry point for every input line; it chooses between RunCode and command parsing from
        /// the current mode.
        /// </summary>
        public virtual void OnCommand(string command)
        {
            if (codeCompileOn && !IsRunInCodeMode(command)) {
                RunCode(command);
                return;
            }
            ProcessCommand(command);
        }

        #region TextWriter

        /// <summary>
        /// Every Write overload ends in SendToClient, so text written to this TextWriter goes to
        /// the bound comm.
        /// </summary>
        public override void Write(string value)
        {
            SendToClient(value);
        }

        public override void Write(string value, object args) {
            SendToClient(string.Format(value, args));
        }

        public override void Write(string value, params object[] args) {
            SendToClient(string.Format(value, args));
        }

        /// <summary>
        /// The char-array and char overloads build a string and reuse Write(string).
        /// </summary>
        public override void Write(char[] buffer, int index, int count) {
            string s = new string(buffer, index, count);
            Write(s);
        }

        public override void Write(char value) {
            Write(value.ToString());
        }

        // 不支持编码设置。
        public override Encoding Encoding {
            // Any caller that reads Encoding gets an exception.
            get { throw new Exception("不支持编码设置。"); }
        }
        #endregion
    }

}
