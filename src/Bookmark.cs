namespace C1.Silverlight.PdfViewer
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents one entry in the table of contents (Outline) of a PDF document.
	/// </summary>
	public class Bookmark
	{
		internal PdfOutlineNode Node;

		/// <summary>
		/// Gets the title of the entry.
		/// </summary>
		public string Title
		{
			get
			{
				return Node.Title;
			}
		}

		/// <summary>
		/// Gets a collection of child entries. The collection will be empty if this entry has no children.
		/// </summary>
		public IEnumerable<Bookmark> Children
		{
			get
			{
				foreach (PdfOutlineNode node in Node.Children)
				{
					yield return new Bookmark { Node = node };
				}
			}
		}

		/// <summary>
		/// Gets the target page number of this entry (1-based value), or 0 if it has no target page.
		/// </summary>
		public int Page
		{
			get
			{
				return Node.TargetPage == null ? 0 : Node.TargetPage.PageIndex + 1;
			}
		}
	}
}
