/*
 * Verifies ECDSA signatures on the P-256 curve with plain BigInteger arithmetic. Pruefen checks
 * the sizes and ranges of signature and key, confirms the key point lies on the curve, hashes the
 * data with SHA-256 and recomputes u1·G + u2·Q using Mul and Add. Points are affine coordinates in
 * Pt, with Inf marking the point at infinity; reductions go through Mod and inverses through Inv.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace DalveVik.Skins
{
    /// <summary>Prüfung von ECDSA-Signaturen auf der Kurve P-256.</summary>
    public static class P256
    {
        static BigInteger Hex(string h) { return BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber); }
        /// <summary>Big-Endian-Bytes als positive Zahl.</summary>
        static BigInteger FromBe(byte[] b, int off, int len)
        {
            byte[] t = new byte[len + 1];
            for (int i = 0; i < len; i++) t[i] = b[off + len - 1 - i];
            return new BigInteger(t); // little-endian mit 0x00-Polster ⇒ positive Zahl
        }
        /// <summary>
        /// BigInteger % keeps the dividend's sign, so a negative remainder is shifted up by m, e.g.
        /// -3 mod 7 gives 4.
        /// </summary>
        static BigInteger Mod(BigInteger a, BigInteger m) { BigInteger r = a % m; return r.Sign < 0 ? r + m : r; }
        /// <summary>
        /// Inverse by raising to m - 2, which holds because P and N are prime; an input of 0 yields
        /// 0.
        /// </summary>
        static BigInteger Inv(BigInteger a, BigInteger m) { return BigInteger.ModPow(Mod(a, m), m - 2, m); }

        static P256.Pt Add(P256.Pt p, P256.Pt q)
        {
            if (p.Inf) return q;
            if (q.Inf) return p;
            BigInteger lam;
            if (p.X == q.X)
            {
                // Equal x with y summing to 0 means q is the negative of p, which also covers
                // doubling a point with y = 0.
                if (Mod(p.Y + q.Y, P).IsZero) return new P256.Pt { Inf = true };
                // Doubling uses the tangent slope (3x² + A) / 2y.
                lam = Mod((3 * p.X * p.X + A) * Inv(2 * p.Y, P), P);
            }
            else
            {
                lam = Mod((q.Y - p.Y) * Inv(q.X - p.X, P), P);
            }
            BigInteger x3 = Mod(lam * lam - p.X - q.X, P);
            return new P256.Pt { X = x3, Y = Mod(lam * (p.X - x3) - p.Y, P) };
        }
        static P256.Pt Mul(P256.Pt p, BigInteger k)
        {
            P256.Pt r = new P256.Pt { Inf = true };
            // Double-and-add from the lowest bit: for k = 5 (binary 101), r collects p and 4p.
            while (k > 0) { if (!k.IsEven) r = Add(r, p); p = Add(p, p); k >>= 1; }
            return r;
        }

        /// <summary>sig64 = r‖s über SHA-256(daten); pub65 = 04‖X‖Y.</summary>
        public static bool Pruefen(byte[] daten, byte[] sig, byte[] pub)
        {
            try
            {
                // Only a 64-byte r‖s signature and a 65-byte uncompressed key starting with 4 are
                // accepted.
                if (sig == null || sig.Length != 64 || pub == null || pub.Length != 65 || pub[0] != 4) return false;
                BigInteger r = FromBe(sig, 0, 32), s = FromBe(sig, 32, 32);
                // r and s must lie in 1..N-1.
                if (r <= 0 || r >= N || s <= 0 || s >= N) return false;
                // Der öffentliche Punkt muss auf der Kurve liegen
                P256.Pt q = new P256.Pt { X = FromBe(pub, 1, 32), Y = FromBe(pub, 33, 32) };
                // Coordinates must be below P and fit y² = x³ + Ax + B.
                if (q.X >= P || q.Y >= P || Mod(q.Y * q.Y - (q.X * q.X * q.X + A * q.X + B), P) != 0) return false;
                byte[] h;
                using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(daten);
                BigInteger e = FromBe(h, 0, 32);
                // The hash is used as a 256-bit number without truncation, since N has 256 bits
                // too; w is s⁻¹ mod N.
                BigInteger w = Inv(s, N), u1 = Mod(e * w, N), u2 = Mod(r * w, N);
                P256.Pt R = Add(Mul(new P256.Pt { X = Gx, Y = Gy }, u1), Mul(q, u2));
                if (R.Inf) return false;
                // The signature holds when the x of the result, reduced mod N, equals r; any
                // exception gives false.
                return Mod(R.X, N) == r;
            }
            catch { return false; }
        }
        static readonly BigInteger P = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
        static readonly BigInteger N = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
        /// <summary>
        /// A is -3 modulo P.
        /// </summary>
        static readonly BigInteger A = P - 3;
        static readonly BigInteger B = Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
        static readonly BigInteger Gx = Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
        static readonly BigInteger Gy = Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");
        struct Pt { public BigInteger X, Y; public bool Inf; }
    }
}
