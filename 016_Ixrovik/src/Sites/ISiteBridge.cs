/*
 * Mirror takes a site and returns an IDisposable, and Resolve returns a site.
 */
using System;

namespace Ixrovik.Sites;

public interface ISiteBridge
{
	IDisposable Mirror(SiteDescriptor site);
	SiteDescriptor Resolve();
}
