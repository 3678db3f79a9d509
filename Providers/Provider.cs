/*
 * A source of board menus. Every [Injectable] provider of the program is listed by All.
 */
namespace Ixrodor.Providers {
	public abstract class Provider {
		public static Provider[] All {
			get { return DiFramework.Registry.GetInstances<Provider>(); }
		}

		protected abstract BoardInfo[] CreateBoardMenuImpl();

		public BoardInfo[] CreateBoardMenu() {
			return CreateBoardMenuImpl();
		}
	}
}
