/*
 * Single shared Core, created when the class is first initialized.
 */
namespace Swift { 
	public class SingleCore : Core
	{
	
		public static SingleCore Instance = new SingleCore();
		
		public SingleCore() : base() {}
		
	}

}
