/*
 * Same shape as ISiteBridge but for ambient users: Mirror returns an IDisposable, and Resolve
 * returns a user.
 */
using System;

namespace Ixrovik.Users;

public interface IAmbientUserBridge
{
	IDisposable Mirror(AmbientUser user);
	AmbientUser Resolve();
}
