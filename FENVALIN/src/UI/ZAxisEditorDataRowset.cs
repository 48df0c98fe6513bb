/*
 * A plain list of editor rows that adds no members of its own.
 */
namespace FENVALIN.UI
{
	public class ZAxisEditorDataRowset : System.Collections.Generic.List<ZAxisEditorDataRow>
	{
		public ZAxisEditorDataRowset()
		{

		}
	}
}
