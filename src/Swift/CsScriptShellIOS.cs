/*
 * Runs script functions through DynamicIOS.Invoke on objects that the SP provider finds by file or
 * by name, so SP must be set before any call.
 */
namespace Swift
{ 
	public class CsScriptShellIOS : Component, ICsScriptShell
	{
	
		IScriptObjectProvider sp = null;
		public IScriptObjectProvider SP
		{
		
			get
			{
			
				return sp;
			
			}
			
			// Keeps the back-link one-to-one: the old provider's CsScriptShell is cleared before
			// the new one is pointed at this shell.
			set
			{
			
				if (sp != null)
				{
				
					sp.CsScriptShell = null;
				
				}
			
				sp = value;
				
				if (sp != null)
					sp.CsScriptShell = this;
			
			}
		
		}
				
		#region ICsScriptShell 成员

		public object RunScriptA(string f, string fun, object[] args)
		{
		
			return DynamicIOS.Invoke(SP.GetByFile(f), fun, args);
			
		}

		public object RunScript(string f, string fun, params object[] args)
		{
		
			return RunScriptA(f, fun, args);
		
		}
		
		public object Call(string scriptObjectName, string fun, params object[] args)
		{
		
			return DynamicIOS.Invoke(SP.GetByName(scriptObjectName), fun, args);
		
		}

		#endregion
	}  
}
