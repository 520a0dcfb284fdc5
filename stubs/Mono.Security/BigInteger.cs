// Stand-in for Mono.Security's Mono.Math.BigInteger. In this project only 016's PrimalityTest
// delegate names the type and nothing calls a member of it, so it holds no members; the DH math of
// DiffieHellmanManaged uses System.Numerics.BigInteger.
namespace Mono.Math
{
	public sealed class BigInteger
	{
	}
}
