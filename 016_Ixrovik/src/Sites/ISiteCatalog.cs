/*
 * Lists all sites, finds one by name and exposes Current; Enter takes a site and returns an
 * IDisposable.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Sites;

public interface ISiteCatalog
{
	IReadOnlyList<SiteDescriptor> All { get; }

	SiteDescriptor GetByName(string name);

	SiteDescriptor Current { get; }

	IDisposable Enter(SiteDescriptor site);
}
