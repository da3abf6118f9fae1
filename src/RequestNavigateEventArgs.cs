// ReSharper disable once CheckNamespace
namespace C1.Silverlight.PdfViewer
{
	using System;
	using System.Windows;
    
	/// <summary>
	/// EventArgs for the RequestNavigate event.
	/// </summary>
	public class RequestNavigateEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RequestNavigateEventArgs"/> class.
		/// </summary>
		/// <param name="target">
		/// The name of the frame where the URL should be opened.
		/// </param>
		/// <param name="uri">
		/// The destination URI.
		/// </param>
		public RequestNavigateEventArgs(string target, Uri uri)
		{
			this.Target = target;
			this.Uri = uri;
		}

		/// <summary>
		/// Gets the value of the HTML "target" attribute.
		/// </summary>
		public string Target { get; private set; }

		/// <summary>
		/// Gets the destination URI.
		/// </summary>
		public Uri Uri { get; private set; }
	}
}
