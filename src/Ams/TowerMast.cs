using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    /// <summary>
    /// 단일 수직 마스트 + 가이 준비. 마스트는 현재 타워를 구조 객체로 다루고
    /// (독립 보조 구조 계산 없음), 지정한 높이마다 가이를 N개씩 방위 등분으로 건다.
    /// </summary>
    public sealed class TowerMastParams
    {
        public double[] Heights = new double[0];   // 미터, 오름차순
        public double Radius;                      // 미터, > 0
        public int Guys = 3;                       // ≥ 2
        public double AzimuthDeg;
        public string Section = "";
        public SupportType Anchor = SupportType.Pinned;
        public double PretensionKN;                // 사전장력 > 0
        public double AnchorZ;                     // 정착점 높이(미터, 기본 0)
        public double Tolerance = 0.05;            // SAG-CHORD 상대 허용차(기본 5%)
        public double MaxTensionKN;                // > 0

        /// <summary>"20;40 60" → 정렬·중복 제거된 값. 비었으면 빈 배열, 숫자가 아니면 null.</summary>
        public static double[] ParseHeights(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return new double[0];
            var r = new List<double>();
            foreach (var t in s.Split(';', ' ', '\t', '|'))
            {
                // Adjacent separators produce empty tokens, which are skipped.
                if (t.Length == 0) continue;
                double v;
                // One unreadable token makes the whole string invalid (null), while blank input
                // gives an empty array. Commas become decimal points, so "1,5" is 1.5 and a comma
                // cannot separate values.
                if (!double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
                r.Add(v);
            }
            // Duplicates are removed by exact value, so "40 20;40" gives [20, 40]. The range is
            // not checked here.
            return r.Distinct().OrderBy(x => x).ToArray();
        }
    }

    public sealed class TowerMastGuy
    {
        public int Level, Number;          // 높이 군 번호(1..), 군 안 번호(1..)
        public int Attach;                 // 타워 절점 번호
        public double Height;              // 타워 절점 높이(미터)
        public double Azimuth;             // 도(x=동, y=북)
        public double X, Y, Z;             // 정착점(미터)
        public double Length;              // 화음 길이(미터)
        public double SlopeDeg;            // 경사각
    }

    public sealed class TowerMastLevel
    {
        public double Height;
        public double Cx, Cy;              // 현재 축 위치
        public readonly List<int> Joints = new List<int>();
    }

    /// <summary>읽기 전용 마스트·가이 설명.</summary>
    public sealed class TowerMastPlan
    {
        public bool NoCableApi;
        public bool NoTower;
        public int ExistingCables;         // 읽은 기존 케이블 수
        public readonly List<TowerMastLevel> Levels = new List<TowerMastLevel>();
        public readonly List<TowerMastGuy> Guys = new List<TowerMastGuy>();
        public int LegJoints;              // 다리 절점 수
        public readonly List<KeyValuePair<string, object[]>> Errors = new List<KeyValuePair<string, object[]>>();
        public TowerMastParams Params;
        /// <summary>
        /// A plan with no guys is never ready, even when it has no errors.
        /// </summary>
        public bool Ready { get { return !NoCableApi && !NoTower && Errors.Count == 0 && Guys.Count > 0; } }
        /// <summary>정착점 서로 다른 개수(같은 지점을 두 군이 공유하면 줄어든다).</summary>
        public int Anchors
        {
            get
            {
                // Rounding to 3 decimals makes anchor points closer than half a millimetre count
                // as one.
                return Guys.Select(g => Math.Round(g.X, 3).ToString() + "|" + Math.Round(g.Y, 3)).Distinct().Count();
            }
        }
    }

    /// <summary>마스트·가이 쓰기 결과.</summary>
    public sealed class TowerMastWrite
    {
        public bool Written;               // 처음부터 끝까지 확정됨
        public bool UndoSnapshotCreated;   // 쓰기 트랜잭션이 스냅샷을 남겼는지
        public bool RolledBack;            // 확정 전 실패해 되돌림
        public string Error;
        public string RollbackError;       // 되돌림까지 실패하면 기계 코드 + 원인; 호출자는 성공을 말하지 않는다
        public readonly List<int> Cables = new List<int>();     // 새 케이블 번호(확정된 경우만 유효)
        public readonly List<int> Anchors = new List<int>();    // 새 정착 절점
    }

    /// <summary>가이 결과 점검.</summary>
    public sealed class TowerMastCheckRow
    {
        public int Cable, JointI, JointJ;
        /// <summary>
        /// NaN marks a value that was not read.
        /// </summary>
        public double TensionKN = double.NaN;
        public double Ratio = double.NaN;
        public string State = "";
        /// <summary>
        /// Defaults to false, so a row counts in Failed until it is marked Ok.
        /// </summary>
        public bool Ok;
    }

    public sealed class TowerMastCheck
    {
        public bool NoCableApi;
        public bool NoResults;
        public bool NoLimit;               // 한계값 없이는 판정하지 않는다
        /// <summary>재해석·Iterate 반복이 수렴했는지.</summary>
        public bool Converged;
        public int Failed { get { return Rows.Count(r => !r.Ok); } }
        public double MaxRatio
        {
            get
            {
                // Rows with no ratio (NaN) are ignored. If none are left, the maximum is NaN.
                var rs = Rows.Where(r => !double.IsNaN(r.Ratio)).Select(r => r.Ratio).ToArray();
                return rs.Length == 0 ? double.NaN : rs.Max();
            }
        }
        /// <summary>점검한 하중 경우의 설명. 없으면 빈 문자열.</summary>
        public string Case = "";
        public int Iterations;     // 실행한 재해석+Iterate 횟수
        public readonly List<TowerMastCheckRow> Rows = new List<TowerMastCheckRow>();
        public readonly List<string> Warnings = new List<string>();
    }
}
