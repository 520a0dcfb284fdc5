/*
 * Produces an output-feedback keystream from a symmetric cipher and XORs it over data, so the same
 * call both encrypts and decrypts. The keystream position is kept between calls, so consecutive
 * Transform calls continue one stream instead of restarting it.
 */
using System;
using System.Security.Cryptography;

namespace Proxy.Mono.Transport.Security
{
    public class SymmetricTransformOFB
    {
        private ICryptoTransform encryptor_         = null;
        private int              block_size_        = 0;

        /// <summary>
        /// Index of the next unused keystream byte in ofb_tmp_block; -1 means that no block has
        /// been generated yet.
        /// </summary>
        private int              ofb_tmp_block_pos  = -1;
        private byte[]           ofb_tmp_block      = null;

        private byte[]           ofb_zero_block     = null;

        public SymmetricTransformOFB(SymmetricAlgorithm alg)
        {
            // Note: OFB is encrypt only encryptor and setting mode to CBC should not affect the result
            alg.Mode            = CipherMode.CBC;
            encryptor_          = alg.CreateEncryptor();
            block_size_         = alg.BlockSize / 8;
            ofb_tmp_block       = new byte[block_size_];
            ofb_zero_block      = new byte[block_size_];
            Array.Clear(ofb_zero_block, 0, ofb_zero_block.Length);
            ofb_tmp_block_pos   = -1;
        }

        public void Transform(byte[] input, byte[] output)
        {
            Transform(input, 0, input.Length, output, 0);
        }

        public void Transform(byte[] input, int input_offset, int input_size, byte[] output, int output_offset)
        {
            for (int i = 0; i < input_size; )
            {
                if (ofb_tmp_block_pos == -1 || ofb_tmp_block_pos >= block_size_)
                {
                    // Encrypting a zero block in CBC mode XORs it with the previous ciphertext, so
                    // each new block is E(previous block), starting from E(IV), which is the OFB
                    // keystream.
                    encryptor_.TransformBlock(ofb_zero_block, 0, block_size_, ofb_tmp_block, 0);
                    ofb_tmp_block_pos = 0;
                }

                // Consumes keystream bytes until either the input or the block runs out; for
                // example, 20 bytes with a 16-byte block use one whole block and 4 bytes of the
                // next, leaving 12 bytes for the following call.
                for (; (i < input_size) && (ofb_tmp_block_pos < block_size_); ++i, ++ofb_tmp_block_pos)
                {
                    output[output_offset + i] = (byte)(input[input_offset + i] ^ ofb_tmp_block[ofb_tmp_block_pos]);
                }
            }
        }
    }
}
