/*
 * Builds a per-group plan of library sections through a section library interface found on the API
 * object at run time, then imports the chosen sections in one transaction. Plan reads the model
 * without changing it: it takes the tower's frames, their group tags, section areas and materials,
 * filters the library rows by each group's rule, and keeps a window of rows around the group's
 * largest current area. Apply then imports each distinct name once and records the resulting
 * section indices per group. Lists turns those indices into strings only after Apply succeeded, so
 * callers run Plan, then Apply, then Lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DRADEREX.AddIns.Tower.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.Tower.Ams
{
    // AMS 공용 섹션 라이브러리 API(늦은 결합)로 라이브러리 단면을 가져와 군별 후보로 쓴다.
    //   - 이름·형식: GetLibraryNames / GetLibrarySectionTypes
    //   - 후보: GetLibrarySections — Area·Depth·Width·Thickness
    //   - 가져오기: ImportLibrarySection, 같은 이름은 한 번만 가져온다

    /// <summary>One-Click 라이브러리 단면 계획.</summary>
    public sealed class TowerLibraryPlan
    {
        /// <summary>라이브러리 API 가 없어 후보 목록을 만들 수 없음.</summary>
        public bool ApiMissing;
        /// <summary>지정한 라이브러리가 현재 프로젝트 목록에 없음.</summary>
        public bool LibraryMissing;
        /// <summary>
        /// Imported and Committed are set only by Apply, after the transaction commits.
        /// </summary>
        public bool Imported;
        public bool Committed;
        public int MaxPerGroup;
        /// <summary>
        /// ImportCalls counts real Import calls, one per distinct name. Existing counts imports
        /// that left the section count unchanged.
        /// </summary>
        public int ImportCalls;
        public int Existing;
        public int MaterialMismatch;
        /// <summary>
        /// ImportErrorCode is filled only when the failure is a SectionEditException; other
        /// failures leave it empty.
        /// </summary>
        public string ImportError;
        public string ImportErrorCode = "";
        public string Library = "";
        /// <summary>
        /// Holds the global type from the parameters; each group's own type can differ and is
        /// stored on the group.
        /// </summary>
        public string Type = "";
        public readonly List<TowerLibGroupPlan> Groups = new List<TowerLibGroupPlan>();
        /// <summary>
        /// Counts chosen names across usable groups case-insensitively, like Apply's cache. For
        /// example, "H200" in one group and "h200" plus "H250" in another gives 2.
        /// </summary>
        public int ToImport
        {
            get
            {
                return Groups.Where(g => g.Usable).SelectMany(g => g.Chosen.Select(c => c.Name))
                             .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            }
        }
        /// <summary>
        /// Apply does nothing unless this is true.
        /// </summary>
        public bool Active
        {
            get { return !ApiMissing && !LibraryMissing && Groups.Any(g => g.Usable); }
        }
    }

    public static class TowerSectionLibrary
    {
        /// <summary>
        /// The interface is matched by its full name among the interfaces of the object's runtime
        /// type.
        /// </summary>
        public const string InterfaceName = "AMSPRO.IAMSSectionLibraryApi";
        public const string TransactionName = "Tower one click: library sections";
        /// <summary>군별 후보 상한(전체 라이브러리 전수 가져오기 금지).</summary>
        public const int DefaultMaxPerGroup = 12;
        public const int MaxMaxPerGroup = 40;

        /// <summary>
        /// Returns null when api is null or its runtime type lacks the named interface.
        /// </summary>
        public static Type Iface(object api)
        {
            if (api == null) return null;
            return api.GetType().GetInterfaces()
                      .FirstOrDefault(t => t.FullName == InterfaceName);
        }
        public static bool Available(object api) { return Iface(api) != null; }

        /// <summary>
        /// Takes the first interface method with the given name and argument count. A missing
        /// interface and a missing method both return null, just like a method that returns null.
        /// </summary>
        static object Call(object api, string name, params object[] args)
        {
            Type t = Iface(api);
            if (t == null) return null;
            MethodInfo mi = t.GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
            if (mi == null) return null;
            // Unwraps the reflection wrapper so callers see the exception the API itself threw.
            try { return mi.Invoke(api, args); }
            catch (TargetInvocationException te) { throw te.InnerException ?? te; }
        }

        /// <summary>
        /// Non-enumerable input gives an empty list; null items are skipped and the others are
        /// turned into text with ToString.
        /// </summary>
        static List<string> Strs(object o)
        {
            var r = new List<string>();
            IEnumerable e = o as IEnumerable;
            if (e != null) foreach (object x in e) if (x != null) r.Add(x.ToString());
            return r;
        }

        /// <summary>라이브러리 이름 — 예외 시 빈 목록.</summary>
        public static List<string> Names(object api)
        {
            // A failed call yields an empty list, which Plan then reports as LibraryMissing.
            try { return Strs(Call(api, "GetLibraryNames")); }
            catch (Exception) { return new List<string>(); }
        }

        public static List<string> Types(object api, string lib)
        {
            try { return Strs(Call(api, "GetLibrarySectionTypes", lib)); }
            catch (Exception) { return new List<string>(); }
        }

        /// <summary>
        /// Looks up a public property by name on the row's runtime type. A missing property, or a
        /// value that cannot be converted to a number, gives 0.
        /// </summary>
        static double ReadDouble(object o, string p)
        {
            PropertyInfo pi = o.GetType().GetProperty(p);
            if (pi == null) return 0;
            try { return Convert.ToDouble(pi.GetValue(o, null), CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        static string ReadString(object o, string p)
        {
            PropertyInfo pi = o.GetType().GetProperty(p);
            // A missing property gives an empty string, which Sections treats as a row without a
            // name.
            return pi == null ? "" : Convert.ToString(pi.GetValue(o, null), CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>선택 라이브러리의 단면 행. 면적 0 이하·이름 없음 행은 후보에서 제외.</summary>
        public static List<TowerLibSection> Sections(object api, string lib, string type)
        {
            var res = new List<TowerLibSection>();
            object o;
            // A blank type is passed as null and any other type is trimmed; any exception from the
            // call gives an empty list.
            try { o = Call(api, "GetLibrarySections", lib, string.IsNullOrWhiteSpace(type) ? null : type.Trim()); }
            catch (Exception) { return res; }
            IEnumerable e = o as IEnumerable;
            if (e == null) return res;
            foreach (object x in e)
            {
                if (x == null) continue;
                var s = new TowerLibSection
                {
                    Name = ReadString(x, "Name"),
                    TypeName = ReadString(x, "TypeName"),
                    Area = ReadDouble(x, "Area"),
                    Depth = ReadDouble(x, "Depth"),
                    Width = ReadDouble(x, "Width"),
                    Thickness = ReadDouble(x, "Thickness"),
                };
                // ReadDouble returns 0 for a missing or unreadable property, so rows without a readable
                // area are dropped here.
                if (s.Name.Length > 0 && s.Area > 0 && !double.IsNaN(s.Area)) res.Add(s);
            }
            // Ascending area, then name: Window relies on this order.
            return res.OrderBy(s => s.Area).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>라이브러리 단면 하나를 작업 중인 섹션 DB 로 가져온다. 재료 번호를 함께 넘긴다.</summary>
        public static int Import(object api, string lib, string name, int material)
        {
            object o = Call(api, "ImportLibrarySection", lib, name, material);
            // A null result, whether from a missing interface, a missing method or a null return,
            // becomes NotSupportedException. Exceptions thrown by the API pass through to Apply.
            if (o == null) throw new NotSupportedException(InterfaceName);
            return Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }

        /// <summary>얇은판/기준춤 규칙(SectionRule.MinThicknessMm·MaxDepthMm)을 통과하는 후보만.</summary>
        public static List<TowerLibSection> Eligible(IEnumerable<TowerLibSection> rows, TowerSectionRule rule)
        {
            // The rule's millimetres become metres; 0 means no limit. For example, MinThicknessMm
            // 6 gives 0.006, so a 0.005 row is dropped while 0.006 stays.
            double tmin = rule != null && rule.MinThicknessMm > 0 ? rule.MinThicknessMm / 1000.0 : 0;
            double dmax = rule != null && rule.MaxDepthMm > 0 ? rule.MaxDepthMm / 1000.0 : 0;
            // Rows with unknown thickness or depth (0) always pass; 1e-9 absorbs rounding at the
            // limit.
            return rows.Where(s =>
                (tmin <= 0 || s.Thickness <= 0 || s.Thickness >= tmin - 1e-9) &&
                (dmax <= 0 || s.Depth <= 0 || s.Depth <= dmax + 1e-9)).ToList();
        }

        /// <summary>
        /// 후보가 max 이하면 전부, 넘으면 현재 면적에 가장 가까운 값을 가운데 둔 max개 창.
        /// 면적순 상위 N개만 고르면 라이브러리 앞쪽(중소형) 후보만 들어와
        /// 대형 부재의 현재 면적 근처 정밀화가 막힌다.
        /// </summary>
        public static List<TowerLibSection> Window(IList<TowerLibSection> sorted, double currentArea, int max)
        {
            if (sorted == null || sorted.Count == 0 || max <= 0) return new List<TowerLibSection>();
            if (sorted.Count <= max) return sorted.ToList();
            // With no usable current area, at stays 0 and the window holds the smallest max rows.
            int at = 0;
            if (currentArea > 0 && !double.IsNaN(currentArea))
            {
                int below = 0;
                while (below < sorted.Count && sorted[below].Area < currentArea * (1 - 1e-9)) below++;
                // For example, with 30 rows, max 12 and 20 rows below: at = min(18, 20-6) = 14,
                // giving rows 14..25. With 0 rows below, at clamps to 0; with all 30 below, it
                // clamps to 18, the last 12.
                at = Math.Max(0, Math.Min(sorted.Count - max, below - max / 2));
            }
            return sorted.Skip(at).Take(max).ToList();
        }

        public static int MaxPerGroup(TowerDesignParams p)
        {
            int m = p == null ? DefaultMaxPerGroup : p.LibraryMaxPerGroup;
            // A null or non-positive setting falls back to 12, and the result is clamped to 1..40;
            // 100 becomes 40.
            return Math.Max(1, Math.Min(MaxMaxPerGroup, m > 0 ? m : DefaultMaxPerGroup));
        }

        /// <summary>규칙 단면형식이 비면 설정 패널의 전역 형식을 쓴다(가져온 단면의 형식이 된다).</summary>
        public static string TypeOf(TowerDesignParams p, TowerSectionRule rule)
        {
            string t = rule == null ? "" : (rule.LibraryType ?? "").Trim();
            // p must not be null; Plan checks that before calling. A "-" in the rule is returned
            // as is and marks the group to be skipped.
            return t.Length > 0 ? t : (p.LibraryType ?? "").Trim();
        }

        /// <summary>
        /// 발현 뒤의 모델을 읽고 군별로 라이브러리 단면을 계산한다. 상태는 바꾸지 않는다.
        /// 각 군은 현재 부재 중 가장 큰 단면 면적을 라이브러리 면적과 비교해 가운데 창을 고른다. 재료는
        /// 군이 가장 많이 쓰는 값(재료 목록에 없으면 첫 강재)이다.
        /// </summary>
        public static TowerLibraryPlan Plan(IAMSApi api, string towerId, TowerDesignParams p)
        {
            // A null return means no library was requested; an unavailable API or library is
            // reported through flags on a returned plan instead.
            if (p == null || string.IsNullOrWhiteSpace(p.LibraryName)) return null;
            var lp = new TowerLibraryPlan
            {
                Library = p.LibraryName.Trim(),
                Type = (p.LibraryType ?? "").Trim(),
                MaxPerGroup = MaxPerGroup(p),
            };
            if (!Available(api)) { lp.ApiMissing = true; return lp; }
            if (!Names(api).Any(n => string.Equals(n, lp.Library, StringComparison.OrdinalIgnoreCase)))
            {
                lp.LibraryMissing = true;
                return lp;
            }
            // With no previous tower frames, the plan has no groups and so is not Active.
            List<int> ids = TowerAms215.FindPrevious(api, towerId);
            if (ids.Count == 0) return lp;
            var tags = (IAMSTagsApi)api;
            // Maps each frame index to its section index so members can be measured.
            Dictionary<int, int> sec = api.GetFrameList().ToDictionary(f => f.Index, f => f.Section);
            List<AmsMaterialChoice> mats = AmsSectionBridge.ListMaterials(api) ?? new List<AmsMaterialChoice>();
            // Caches library rows per type, case-insensitively, so each type's list is fetched
            // once for all groups.
            var rows = new Dictionary<string, List<TowerLibSection>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, TowerSectionRule> kv in TowerDesign.GroupRules(api, ids, p))
            {
                TowerSectionRule rule = kv.Value;
                // Groups whose rule does not optimize never enter Groups.
                if (!rule.Optimize) continue;
                string type = TypeOf(p, rule);
                if (type == "-") continue;                      // 규칙 단면형식이 "-" 이면 이 군은 건너뛴다
                var g = new TowerLibGroupPlan { Group = kv.Key, Category = rule.Category, Type = type };
                List<TowerLibSection> list;
                if (!rows.TryGetValue(type, out list)) rows[type] = list = Sections(api, lp.Library, type);
                g.Listed = list.Count;
                List<TowerLibSection> elig = Eligible(list, rule);
                g.Eligible = elig.Count;
                var byMat = new Dictionary<int, int>();
                double maxA = double.NaN;
                // Scans every tower frame for each group and keeps those whose AMS.Group tag
                // matches the key, ignoring case, and that have a section.
                foreach (int e in ids)
                {
                    int s;
                    if (!string.Equals((tags.GetTag(TaggedElementKind.Frame, e, "AMS.Group") ?? "").Trim(),
                                       kv.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!sec.TryGetValue(e, out s)) continue;
                    int mIdx;
                    double a = TowerWeight.Area(api, s, out mIdx);
                    // NaN areas are ignored; if none is readable, maxA stays NaN and Window falls
                    // back to the smallest rows.
                    if (!double.IsNaN(a) && (double.IsNaN(maxA) || a > maxA)) maxA = a;
                    if (mIdx > 0) { int n; byMat.TryGetValue(mIdx, out n); byMat[mIdx] = n + 1; }
                }
                g.CurrentArea = maxA;
                // Takes the most used material and breaks ties by the lower index; for example,
                // {3:5, 7:5, 2:1} picks 3. With no counts it picks 0.
                int pick = byMat.Count > 0 ? byMat.OrderByDescending(x => x.Value).ThenBy(x => x.Key).First().Key : 0;
                // If that index is not in the material list, the first steel material is used
                // instead.
                AmsMaterialChoice use = mats.FirstOrDefault(x => x.Index == pick)
                                     ?? mats.FirstOrDefault(x => x.IsSteel);
                if (use != null) pick = use.Index;
                g.MaterialIndex = pick;
                g.MaterialName = use == null ? "" : use.Name ?? "";
                // A group with a problem keeps an empty Chosen list but is still added, so it can
                // be reported.
                if (use == null) g.Problem = "One_LibNoMaterial";
                else if (elig.Count == 0) g.Problem = "One_LibGroupEmpty";
                else g.Chosen.AddRange(Window(elig, maxA, lp.MaxPerGroup));
                lp.Groups.Add(g);
            }
            return lp;
        }

        /// <summary>
        /// 별도 라이브러리 트랜잭션으로 후보를 가져오고 군별로 적용한다(모델 상태 변경). 이름별 캐시로
        /// 같은 단면을 두 번 가져오지 않는다. 실패하면 군별 색인을 비우고, 되돌릴 수 있을 때만
        /// 트랜잭션을 롤백한다. 섹션 테이블이 그대로였는데 돌아온 색인은 기존 단면 재사용으로 본다.
        /// </summary>
        public static bool Apply(IAMSApi api, TowerLibraryPlan lp)
        {
            // A null or inactive plan returns false without touching the model.
            if (lp == null || !lp.Active) return false;
            // The cache is shared by all groups, so a name chosen by a later group with another
            // material reuses the index imported with the first group's material.
            var cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            IAMSTransaction tx = null;
            try
            {
                tx = api.BeginTransaction(TransactionName);
                foreach (TowerLibGroupPlan g in lp.Groups.Where(x => x.Usable))
                {
                    foreach (TowerLibSection s in g.Chosen)
                    {
                        int idx;
                        if (!cache.TryGetValue(s.Name, out idx))
                        {
                            // A count of -1 means unknown; in that case the reuse check is
                            // skipped.
                            int before = SectionCount(api);
                            idx = Import(api, lp.Library, s.Name, g.MaterialIndex);
                            lp.ImportCalls++;
                            cache[s.Name] = idx;
                            // An unchanged section count after the import is counted as reuse of
                            // an existing section.
                            if (before >= 0 && SectionCount(api) == before) lp.Existing++;
                            int mIdx;
                            // Reads back the material of the imported section; a mismatch is only
                            // counted and the import is kept.
                            TowerWeight.Area(api, idx, out mIdx);
                            if (mIdx > 0 && mIdx != g.MaterialIndex) lp.MaterialMismatch++;
                        }
                        // Cached names are added again for each group that chose them; Lists
                        // removes repeated indices.
                        g.Indices.Add(idx);
                    }
                }
                tx.Commit();
                lp.Committed = true;
                // Clearing tx marks the commit as done, so the catch block does not attempt a
                // rollback. If Commit itself throws, tx is still set and a rollback is attempted.
                tx = null;
                lp.Imported = true;
            }
            catch (Exception e)
            {
                lp.ImportError = e.Message;
                SectionEditException see = e as SectionEditException;
                if (see != null) lp.ImportErrorCode = see.Code.ToString();
                // All groups are cleared, not just the failing one, so Lists yields nothing after
                // any failure.
                foreach (TowerLibGroupPlan g in lp.Groups) g.Indices.Clear();  // 부분 가져오기 반영 방지
                // Rollback is attempted only when the probe allows it; rollback exceptions are
                // swallowed and Imported stays false.
                if (tx != null && TowerAms215Probe.CanRollback(api, tx))
                {
                    try { TowerAms215.Rollback(tx); }
                    catch (Exception) { }
                }
            }
            finally
            {
                if (tx != null) tx.Dispose();
            }
            return lp.Imported;
        }

        static int SectionCount(IAMSApi api)
        {
            // Returns -1 for a null list or an exception, which disables the reuse check.
            try { IReadOnlyList<SectionInfo> l = api.GetSectionList(); return l == null ? -1 : l.Count; }
            catch (Exception) { return -1; }
        }

        /// <summary>그룹 이름 → 섹션 인덱스 목록("3,7,9")을 가져온 뒤에만 채운다.</summary>
        public static Dictionary<string, string> Lists(TowerLibraryPlan lp)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Returns an empty map unless Apply succeeded.
            if (lp == null || !lp.Imported) return r;
            foreach (TowerLibGroupPlan g in lp.Groups.Where(x => x.Usable && x.Indices.Count > 0))
                r[g.Group] = string.Join(",", g.Indices.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)));
            return r;
        }
    }
}
