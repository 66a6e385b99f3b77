using System;
using System.Collections.Generic;
using System.Linq;

namespace FMGeometry
{
  public partial class SegPath
  {
    /// <summary>
    /// Drop segments shorter than epsilon, joining their neighbours
    /// </summary>
    public void Condense(double epsilon)
    {
      foreach (var s in Segments.Where(s => s.Length < epsilon).ToList())
      {
        if (Count < 2)
          return;
        int i = IndexOf(s);
        if (i + 1 < Count)
          this[i + 1].StartPoint = s.StartPoint;
        else
          this[i - 1].EndPoint = s.EndPoint;
        Replace(s, s, new Segment[0], false);
      }
    }

    /// <summary>
    /// Drop zero-length segments and spikes that double straight back
    /// </summary>
    public void Trim()
    {
      Condense(1e-9);
      for (int i = 0; i + 1 < Count;)
      {
        var (a, b) = (this[i], this[i + 1]);
        if (IsSpike(a, b))
        {
          Replace(a, b, a.StartPoint.FuzzyClose(b.EndPoint, 1e-9) ? new Segment[0] : new[] { new Line(a.StartPoint, b.EndPoint) }, false);
          i = Math.Max(0, i - 1);
        }
        else if (_Closed && i + 2 == Count && Count > 2 && IsSpike(Last, First))
        {
          // The seam of a closed path is a joint too: start at the last segment to trim it
          SetFirst(Last);
          i = 0;
        }
        else
          i++;
      }
    }

    private static bool IsSpike(Segment s, Segment t) => s is Line a && t is Line b
      && Math.Abs(Cross(a.End - a.Start, b.End - b.Start)) < 1e-9 * a.Length * b.Length && Dot(a.End - a.Start, b.End - b.Start) < 0;

    /// <summary>
    /// Condense, Trim and SmoothLines in one
    /// </summary>
    public void Simplify(double epsilon)
    {
      Condense(epsilon);
      Trim();
      SmoothLines(epsilon);
    }

    /// <summary>
    /// Merge runs of lines that deviate less than epsilon
    /// </summary>
    public void SmoothLines(double epsilon) =>
      MergeRuns(epsilon, run => run.All(s => s is Line) ? new Line(run[0].StartPoint, run[^1].EndPoint) : null);

    /// <summary>
    /// Runs of short lines on one circle within epsilon become one arc
    /// </summary>
    public void SmoothArcs(double epsilon) =>
      MergeRuns(epsilon, run => run.Count > 2 && run.All(s => s is Line) ? ArcThrough(run, epsilon) : null);

    /// <summary>
    /// Neighbouring arcs on one circle become one
    /// </summary>
    public void MergeArcs(double epsilon) => MergeRuns(epsilon, run =>
    {
      if (!run.All(s => s is Arc))
        return null;
      var a = (Arc)run[0];
      double sweep = run.Sum(s => ((Arc)s).SweepAngle);
      return Math.Abs(sweep) <= 2 * Math.PI + 1e-9 ? new Arc(a.Center, a.Radius, a.StartAngle, sweep) : null;
    });

    /// <summary>
    /// Neighbouring curves that one Bezier fits within epsilon become one
    /// </summary>
    public void SmoothCurves(double epsilon) =>
      MergeRuns(epsilon, run => run.All(s => s is Curve) ? run.Cast<Curve>().Aggregate(JoinCurves) : null);

    /// <summary>
    /// Split a path that touches itself into simple loops; null when there is nothing to split
    /// </summary>
    public List<SegPath> Normalize(double epsilon)
    {
      // A vertex on the inside of another segment splits that segment there
      foreach (var v in Segments.Select(s => s.StartPoint).Append(EndPoint).ToList())
        foreach (var s in Segments.ToList())
        {
          double t = s.NearestT(v);
          if (s.TtoPoint(t).FuzzyClose(v, epsilon) && !s.StartPoint.FuzzyClose(v, epsilon) && !s.EndPoint.FuzzyClose(v, epsilon))
          {
            var (a, b) = s.Split(t);
            Replace(s, s, new[] { a, b }, false);
          }
        }
      // Cut out the loop that closes first, until no vertex repeats
      var list = new List<SegPath> { this };
      Vector2 vertex(int i) => i < 0 ? StartPoint : this[i].EndPoint;
      for (int j = 0; j < Count; j++)
        for (int i = j - 1; i >= -1; i--)
          if ((i >= 0 || j < Count - 1) && vertex(i).FuzzyClose(vertex(j), epsilon))
          {
            var v = vertex(i);
            this[j].EndPoint = v;
            if (j + 1 < Count || Closed)
              this[(j + 1) % Count].StartPoint = v;
            var loop = ExtractRange(this[i + 1], this[j]);
            loop.Closed = true;
            list.Add(loop);
            j = i;
            break;
          }
      return list.Count > 1 ? list : null;
    }

    /// <summary>
    /// Tangent fillet arcs at the corners between lines; a radius too big for the lines shrinks to fit
    /// </summary>
    public void RoundCorners(double radius)
    {
      var segs = Segments.Select(s => s.Clone()).ToList();
      var len = segs.Select(s => s.Length).ToList();
      var res = new List<Segment>();
      for (int i = 0; i < segs.Count; i++)
      {
        res.Add(segs[i]);
        int j = (i + 1) % segs.Count;
        if ((j > 0 || Closed) && segs[i] is Line a && segs[j] is Line b)
        {
          Vector2 p = a.End, u = (a.Start - p).Normalize, w = (b.End - p).Normalize;
          double half = Math.Acos(Math.Clamp(Dot(u, w), -1, 1)) / 2, turn = -Cross(u, w);
          if (Math.Abs(turn) < 1e-9)
            continue;
          double r = Math.Min(radius, Math.Min(len[i], len[j]) / 2 * Math.Tan(half)), d = r / Math.Tan(half);
          var center = p + (u + w).Normalize * (r / Math.Sin(half));
          a.EndPoint = p + u * d;
          b.StartPoint = p + w * d;
          res.Add(new Arc(center, r, (a.End - center).PolarAngle, Math.Sign(turn) * (Math.PI - 2 * half)));
        }
      }
      Reset(res.Where(s => s.Length > 1e-9).ToList());
    }

    /// <summary>
    /// Curves become lines of about segmentLength
    /// </summary>
    public void CurvesToLines(double segmentLength) =>
      Reset(Segments.SelectMany(s => s is Curve ? Lines(s, segmentLength) : new[] { s }).ToList());

    /// <summary>
    /// Split curves at inflections so each bends one way
    /// </summary>
    public void AtomizeCurves() => Reset(Segments.SelectMany(s => s is Curve c ? Atoms(c) : new[] { s }).ToList());

    /// <summary>
    /// Curves become arcs (or lines) lying within epsilon of them
    /// </summary>
    public void CurvesToCircArcs(double epsilon)
    {
      var res = new List<Segment>();
      void toArcs(Segment s)
      {
        var run = new List<Segment> { s };
        var fit = new Segment[] { new Line(s.StartPoint, s.EndPoint), ArcThrough(run, epsilon) }
          .FirstOrDefault(c => c != null && (s.Length < epsilon || Fits(c, run, epsilon)));
        if (fit != null)
          res.Add(fit);
        else
        {
          var (a, b) = s.Split(.5);
          toArcs(a);
          toArcs(b);
        }
      }
      foreach (var s in Segments)
        if (s is Curve)
          toArcs(s);
        else
          res.Add(s);
      Reset(res);
    }

    /// <summary>
    /// Arcs become Bezier curves, one per quarter turn or less
    /// </summary>
    public void ArcsToCurves() => Reset(Segments.SelectMany(s => s is Arc a ? Bezier(a) : new[] { s }).ToList());

    private static double Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    private static double Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

    /// <summary>
    /// Put segs in place of the path's segments
    /// </summary>
    private void Reset(List<Segment> segs)
    {
      if (!segs.SequenceEqual(Segments))
        Replace(First, Last, segs, false);
    }

    /// <summary>
    /// The one error check: every point of fit lies within epsilon of run, and every point of run within epsilon of fit
    /// </summary>
    private static bool Fits(Segment fit, List<Segment> run, double epsilon) =>
      Flatten(new[] { fit }, epsilon / 8).All(p => run.Min(s => s.Distance(p)) <= epsilon) &&
      Flatten(run, epsilon / 8).All(p => fit.Distance(p) <= epsilon);

    /// <summary>
    /// Each greedy run of segments that join gives one segment (null: none) fitting the run within epsilon becomes that segment
    /// </summary>
    private void MergeRuns(double epsilon, Func<List<Segment>, Segment> join)
    {
      var segs = Segments.ToList();
      var (res, last) = Runs(segs, epsilon, join);
      // The seam of a closed path is a joint too: start at the last run when that lets it go on over the seam
      if (_Closed && last > 0)
      {
        var (turned, _) = Runs(segs.Skip(last).Concat(segs.Take(last)).ToList(), epsilon, join);
        if (turned.Count < res.Count)
          res = turned;
      }
      Reset(res);
    }

    /// <summary>
    /// The merged runs of segs, and the index where the last run starts
    /// </summary>
    private static (List<Segment>, int) Runs(List<Segment> segs, double epsilon, Func<List<Segment>, Segment> join)
    {
      var res = new List<Segment>();
      int i = 0, last = 0;
      while (i < segs.Count)
      {
        Segment best = segs[i];
        int next = i + 1;
        for (int j = i + 2; j <= segs.Count; j++)
        {
          var run = segs.GetRange(i, j - i);
          var fit = join(run);
          if (fit != null && Fits(fit, run, epsilon))
            (best, next) = (fit, j);
          else if (j - i > 2)
            break;
        }
        if (best != segs[i])
          (best.StartPoint, best.EndPoint) = (segs[i].StartPoint, segs[next - 1].EndPoint);
        res.Add(best);
        (last, i) = (i, next);
      }
      return (res, last);
    }

    /// <summary>
    /// The one circle fit: the arc along run through its start, a third of the way and its end (two thirds for a loop); null when they line up
    /// </summary>
    private static Arc ArcThrough(List<Segment> run, double epsilon)
    {
      var p = Flatten(run, epsilon / 4);
      int n = p.Count;
      Vector2 a = p[0], u = p[n / 3] - a, v = (p[0].FuzzyClose(p[n - 1], epsilon) ? p[2 * n / 3] : p[n - 1]) - a;
      double d = 2 * Cross(u, v), uu = Dot(u, u), vv = Dot(v, v);
      if (Math.Abs(d) <= 1e-9 * Math.Sqrt(uu * vv))
        return null;
      var center = a + new Vector2(v.y * uu - u.y * vv, u.x * vv - v.x * uu) / d;
      double sweep = 0;
      for (int i = 1; i < n; i++)
        sweep += Math.IEEERemainder((p[i] - center).PolarAngle - (p[i - 1] - center).PolarAngle, 2 * Math.PI);
      return new Arc(center, (a - center).Length, (a - center).PolarAngle, sweep);
    }

    /// <summary>
    /// The one Bezier fit: a curve through a's start and b's end keeping their end tangents, exact when a and b were split from one curve
    /// </summary>
    private static Curve JoinCurves(Curve a, Curve b)
    {
      double p = (a.P3 - a.C2).Length, q = (b.C1 - b.P0).Length, t = p + q > 0 ? p / (p + q) : .5;
      return new Curve(a.P0, a.P0 + (a.C1 - a.P0) / t, b.P3 + (b.C2 - b.P3) / (1 - t), b.P3);
    }

    /// <summary>
    /// Lines of equal length, about len, along the flattened segment
    /// </summary>
    private static IEnumerable<Segment> Lines(Segment s, double len)
    {
      var p = Flatten(new[] { s }, len / 100);
      var at = new double[p.Count];
      for (int i = 1; i < p.Count; i++)
        at[i] = at[i - 1] + (p[i] - p[i - 1]).Length;
      int n = Math.Max(1, (int)Math.Ceiling(at[^1] / len - 1e-6)), k = 1;
      var pts = new List<Vector2> { p[0] };
      for (int i = 1; i < p.Count; i++)
        for (; k < n && k * at[^1] / n <= at[i]; k++)
          pts.Add(p[i - 1] + (p[i] - p[i - 1]) * ((k * at[^1] / n - at[i - 1]) / (at[i] - at[i - 1])));
      pts.Add(p[^1]);
      return pts.Zip(pts.Skip(1), (a, b) => (Segment)new Line(a, b));
    }

    /// <summary>
    /// The pieces of c between its inflections, where the cross product of its first and second derivatives is zero
    /// </summary>
    private static IEnumerable<Segment> Atoms(Curve c)
    {
      Vector2 a = c.C1 - c.P0, b = c.C2 - 2 * c.C1 + c.P0, d = c.P3 - 3 * c.C2 + 3 * c.C1 - c.P0;
      double qa = Cross(b, d), qb = Cross(a, d), qc = Cross(a, b), disc = qb * qb - 4 * qa * qc;
      var roots = Math.Abs(qa) < 1e-12 ? new[] { -qc / qb } :
        disc < 0 ? new double[0] : new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) };
      Segment rest = c;
      double done = 0;
      foreach (var t in roots.Where(t => t > 1e-6 && t < 1 - 1e-6).OrderBy(t => t))
      {
        var (x, y) = rest.Split((t - done) / (1 - done));
        yield return x;
        (rest, done) = (y, t);
      }
      yield return rest;
    }

    /// <summary>
    /// Bezier curves along a, one per quarter turn or less
    /// </summary>
    private static IEnumerable<Segment> Bezier(Arc a)
    {
      int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(a.SweepAngle) / (Math.PI / 2) - 1e-9));
      double f = a.SweepAngle / n, h = 4.0 / 3 * Math.Tan(f / 4) * a.Radius;
      Vector2 at(double t) => a.Center + new Vector2(Math.Cos(t), Math.Sin(t)) * a.Radius;
      Vector2 dir(double t) => new Vector2(-Math.Sin(t), Math.Cos(t)) * h;
      for (int k = 0; k < n; k++)
      {
        double t0 = a.StartAngle + k * f, t1 = t0 + f;
        yield return new Curve(at(t0), at(t0) + dir(t0), at(t1) - dir(t1), at(t1));
      }
    }
  }
}
