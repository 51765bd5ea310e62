namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// Description of a Link which can't be imported in a script by just a dump file.
	/// </summary>
	/// <remarks>
	/// Normally <see cref="Link"/>s will be imported with its <see cref="LinkClass"/>.
	/// For this case we have to destinguish between parent-child and non-parent-child links,
	/// cause we have to update the "linkClass" attribute on parent-child links also on its the
	/// <see cref="Node"/>'s.
	/// </remarks>
	public struct FullLinkDescription
	{
		public FullLinkDescription(long id, long source, long target, long linkClass)
		{
			this.Id = id;
			this.Source = source;
			this.Target = target;
			this.LinkClass = linkClass;
		}

		public long Id;
		public long Source;
		public long Target;
		public long LinkClass;
	}
}
