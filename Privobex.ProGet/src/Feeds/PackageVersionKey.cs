/*
 * Pairs a package name's numeric ID with a version as one value-equality key.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Feeds;

#pragma warning disable
 
internal readonly record struct PackageVersionKey(int PackageNameId, PackageVersion Version);
