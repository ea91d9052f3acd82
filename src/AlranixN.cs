/*
 * Predicts a bounded lateral displacement from four clamped inputs using a tiny two-layer network:
 * three tanh hidden units feed a linear output, which is clipped to [-1, 1] and scaled by 1.35.
 * The constructor seeds the weights and pretrains them on synthetic samples. After that, Learn
 * keeps adjusting the same weight array online, one observation at a time.
 */
using System;

namespace JalbeVex
{

    internal sealed class AlranixN
    {
        internal int Samples { get; private set; }
        private static double Bound(double x) => Math.Max(-1, Math.Min(1, x));
        /// <summary>
        /// Indices 0-11 hold the three hidden units, four weights each (lateral, radial, distance,
        /// bias); 12-15 hold the output weights and bias; 16-18 hold each unit's history weight.
        /// </summary>
        private readonly double[] weights = new double[19];
        internal AlranixN()
        {
            var r = new System.Random(361);
            for (int i = 0; i < weights.Length; i++) weights[i] = r.NextDouble() - .5;
            // The fixed seed makes every instance start from the same pretrained weights, fitted
            // to 0.54 times the normalised lateral input.
            for (int k = 0; k < 1400; k++)
            {
                var x = new Observation(r.NextDouble() * 8 - 4, r.NextDouble() * 8 - 4, r.NextDouble() * 3.55, r.NextDouble() * 4 - 2);
                Train(x, .54 * x.Lateral, .035);
            }
        }
        private double EncodeUnit(Observation x, int i) => Math.Tanh(weights[i] * x.Lateral + weights[i + 1] * x.Radial + weights[i + 2] * x.Distance + weights[i + 3] + weights[16 + i / 4] * x.History);
        internal Message Encode(Observation x) => new Message(EncodeUnit(x, 0), EncodeUnit(x, 4), EncodeUnit(x, 8));
        private double Decode(Message m) => weights[12] * m.A + weights[13] * m.B + weights[14] * m.C + weights[15];
        internal float Predict(Observation x) => (float)(1.35 * Bound(Decode(Encode(x))));
        internal void Learn(Observation x, double displacement)
        {
            // NaN and displacements above 6 in magnitude are ignored; 2.7 becomes a target of 2.7
            // / 1.35 = 2, which is clipped to 1.
            if (double.IsNaN(displacement) || Math.Abs(displacement) > 6) return;
            Train(x, Bound(displacement / 1.35), .105);
            if (Samples < int.MaxValue) Samples++;
        }
        private void Train(Observation x, double target, double rate)
        {
            Message m = Encode(x); double d = rate * (target - Decode(m));
            UpdateUnit(x, 0, 12, m.A, d); UpdateUnit(x, 4, 13, m.B, d); UpdateUnit(x, 8, 14, m.C, d); weights[15] += d;
            for (int i = 0; i < weights.Length; i++) weights[i] = Math.Max(-4, Math.Min(4, weights[i]));
        }
        private void UpdateUnit(Observation x, int i, int j, double value, double delta)
        {
            // Backpropagation through tanh uses 1 - value², and the output weight is read here
            // before it is updated below.
            double g = delta * weights[j] * (1 - value * value);
            weights[i] += g * x.Lateral; weights[i + 1] += g * x.Radial; weights[i + 2] += g * x.Distance;
            weights[i + 3] += g; weights[16 + i / 4] += g * x.History; weights[j] += delta * value;
        }
        internal readonly struct Observation
        {
            internal readonly double Lateral, Radial, Distance, History;
            internal Observation(double lateral, double radial, double distance, double history) { Lateral = Bound(lateral / 4d); Radial = Bound(radial / 4d); Distance = Bound(distance / 3.55d); History = Bound(history / 2d); }
        }
        internal readonly struct Message
        {
            internal readonly double A, B, C;
            internal Message(double a, double b, double c) { A = a; B = b; C = c; }
        }
    }

}
