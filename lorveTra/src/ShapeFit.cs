namespace lorveTra;

/// Maps a box size onto a parametric 3D shape by measuring what its parameters actually build
/// with the same mesh algorithm used at runtime, then fitting the parameter vector to the
/// target size in the least-squares sense.
public static class ShapeFit {
    // A handful of damped Gauss-Newton steps, each with a few retries at a larger damping.
    // A piece that cannot be matched better is left at the best parameters reached.
    private const int MaxIterations = 20;
    private const int MaxRetries = 8;

    /// Overall size of a mesh: the per-axis difference between its extreme vertices.
    public static System.Numerics.Vector3 Extents(EditMesh m) {
        if (m.Positions.Length == 0) return System.Numerics.Vector3.Zero;
        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);
        foreach (var p in m.Positions) { min = System.Numerics.Vector3.Min(min, p); max = System.Numerics.Vector3.Max(max, p); }
        return max - min;
    }

    /// Parameters of <paramref name="def"/> whose overall extents best match <paramref name="size"/>.
    /// Integer parameters and parameters with no range to move in are never touched. Returns
    /// the clamped input values, with their measured extents, when no parameter can move.
    public static float[] Nearest(ShapeDef def, float[] start, System.Numerics.Vector3 size, out System.Numerics.Vector3 extents) {
        float[] p = def.Fix(start);
        int[] free = System.Linq.Enumerable.Range(0, p.Length)
            .Where(i => !def.Params[i].Integer && def.Params[i].Max > def.Params[i].Min)
            .ToArray();
        var ext = Extents(def.Create(p));
        if (free.Length == 0) { extents = ext; return p; }
        float best = (ext - size).LengthSquared();
        float lambda = 1e-3f;
        for (int it = 0; it < MaxIterations && !Settled(ext, size); it++) {
            var cols = Columns(def, p, free, ext);
            var residual = ext - size;
            float residualSquared = best;
            bool stepped = false;
            for (int retry = 0; retry < MaxRetries && !stepped; retry++) {
                var delta = Solve(cols, residual, lambda);
                if (delta == null) { lambda *= 10f; continue; }
                var q = (float[])p.Clone();
                for (int i = 0; i < free.Length; i++)
                    q[free[i]] = def.Params[free[i]].Clamp(p[free[i]] + delta[i]);
                var ext2 = Extents(def.Create(q));
                float r2 = (ext2 - size).LengthSquared();
                if (r2 < best) { p = q; ext = ext2; best = r2; lambda = System.MathF.Max(lambda / 10f, 1e-6f); stepped = true; }
                else lambda *= 10f;
            }
            // Stop once no step is found or a step improves the residual by less than one percent.
            if (!stepped || best > residualSquared * 0.99f) break;
        }
        extents = ext;
        return p;
    }

    /// <summary>
    /// True when <paramref name="ext"/> is already the requested size up to a small tolerance.
    /// </summary>
    private static bool Settled(System.Numerics.Vector3 ext, System.Numerics.Vector3 size) {
        var off = System.Numerics.Vector3.Abs(ext - size);
        var tol = size * 1e-5f + new System.Numerics.Vector3(1e-4f);
        return off.X <= tol.X && off.Y <= tol.Y && off.Z <= tol.Z;
    }

    /// <summary>
    /// True when <paramref name="ext"/> agrees with <paramref name="size"/> on every axis within
    /// a fifth of a percent of the size plus 0.001.
    /// </summary>
    private static bool Close(System.Numerics.Vector3 ext, System.Numerics.Vector3 size) {
        var off = System.Numerics.Vector3.Abs(ext - size);
        var tol = size * 0.002f + new System.Numerics.Vector3(1e-3f);
        return off.X <= tol.X && off.Y <= tol.Y && off.Z <= tol.Z;
    }

    /// <summary>
    /// Per-axis scale that makes a template's extents pass exactly through
    /// <paramref name="size"/>. When the two are already close on every axis the result is
    /// exactly 1, so a match that works is unchanged and only the big misses are distorted.
    /// </summary>
    public static System.Numerics.Vector3 Remainder(System.Numerics.Vector3 extents, System.Numerics.Vector3 size) {
        // Already close: the parameters are the whole answer.
        if (Close(extents, size)) return System.Numerics.Vector3.One;
        return new System.Numerics.Vector3(Ratio(size.X, extents.X), Ratio(size.Y, extents.Y), Ratio(size.Z, extents.Z));
    }

    private static float Ratio(float size, float extent) => extent > 1e-6f ? size / extent : 1f;

    /// <summary>Extents of the free parameters perturbed one at a time, as columns of the Jacobian.</summary>
    private static System.Numerics.Vector3[] Columns(ShapeDef def, float[] p, int[] free, System.Numerics.Vector3 ext) {
        var cols = new System.Numerics.Vector3[free.Length];
        for (int i = 0; i < free.Length; i++) {
            int k = free[i];
            float h = System.MathF.Max(1e-3f, 1e-2f * System.MathF.Abs(p[k]));
            var q = (float[])p.Clone();
            q[k] = def.Params[k].Clamp(p[k] + h);
            if (q[k] == p[k]) q[k] = def.Params[k].Clamp(p[k] - h); // at the max bound: measure backwards instead
            float step = q[k] - p[k];
            cols[i] = step == 0 ? System.Numerics.Vector3.Zero : (Extents(def.Create(q)) - ext) / step;
        }
        return cols;
    }

    /// <summary>
    /// Solves (JᵀJ + λ·diag(JᵀJ))x = -Jᵀr by Gaussian elimination, where column i of J is
    /// <paramref name="cols"/>[i] and <paramref name="residual"/> is just a Vector3. Returns
    /// null for a near-singular system instead of dividing by zero.
    /// </summary>
    private static float[] Solve(System.Numerics.Vector3[] cols, System.Numerics.Vector3 residual, float lambda) {
        int n = cols.Length;
        var a = new double[n, n + 1];
        for (int i = 0; i < n; i++) {
            for (int j = 0; j < n; j++) a[i, j] = System.Numerics.Vector3.Dot(cols[i], cols[j]);
            a[i, i] = a[i, i] * (1 + lambda) + 1e-9;
            a[i, n] = -System.Numerics.Vector3.Dot(cols[i], residual);
        }
        for (int col = 0; col < n; col++) {
            int piv = col;
            for (int r = col + 1; r < n; r++) if (System.Math.Abs(a[r, col]) > System.Math.Abs(a[piv, col])) piv = r;
            if (System.Math.Abs(a[piv, col]) < 1e-12) return null;
            for (int k = 0; k <= n; k++) (a[col, k], a[piv, k]) = (a[piv, k], a[col, k]);
            for (int r = 0; r < n; r++) {
                if (r == col) continue;
                double f = a[r, col] / a[col, col];
                for (int k = col; k <= n; k++) a[r, k] -= f * a[col, k];
            }
        }
        var x = new float[n];
        for (int i = 0; i < n; i++) x[i] = (float)(a[i, n] / a[i, i]);
        return x;
    }
}
