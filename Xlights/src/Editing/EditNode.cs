/*
 * A node of a doubly linked list of IComposite items; the constructors set Item and Next, leaving
 * Previous null.
 */
using Xlights.Interfaces;

namespace Xlights.Editing
{
    class EditNode
    {
        public EditNode Next { get; set; }
        public EditNode Previous { get; set; }
        public IComposite Item { get; set; }

        public EditNode(IComposite item) : this(item, null) { }
        public EditNode(IComposite item, EditNode next)
        {
            Item = item;
            Next = next;
        }
    }
}
