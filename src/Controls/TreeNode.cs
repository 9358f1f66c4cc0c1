/*
 * Wraps one object as the data carried by a tree node.
 */
namespace BulletTime.Controls
{
	public class TreeNode
	{
		public object Data { get; }

		public TreeNode(object data)
		{
			Data = data;
		}
	}
}
