/*
 * Declares the key-generation modes and the Diffie-Hellman parameters; X is marked NonSerialized,
 * so serializing keeps only P and G.
 */
using System;
using System.Security.Cryptography;

using Mono.Math;
using Mono.Security.Cryptography;

namespace Mono.Security.Cryptography {

    public enum DHKeyGeneration {
        Random = 0,
        Static = 1
    }

    [Serializable]
    public struct DHParameters { 			
    	public byte[] P;
    	public byte[] G;
    	[NonSerialized]
    	public byte[] X;
    }
}
