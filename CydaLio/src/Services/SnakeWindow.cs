using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CydaLio.Services
{
    /// <summary>
    /// Rắn săn mồi. Game thuần + AI tự chơi:
    /// BFS tìm đường tới thức ăn, và LUÔN kiểm tra "sau khi ăn còn đường ra đuôi không" (flood-fill)
    /// nên máy không bao giờ tự kẹt mình. Chỉ khi mọi đường đều chết thì mới chọn nước còn nhiều không gian nhất.
    /// </summary>
    public sealed class SnakeWindow : GameWindowBase
    {
        readonly struct Cell
        {
            public readonly int X, Y;
            public Cell(int x, int y) { X = x; Y = y; }
            public static Cell operator +(Cell a, Cell b) => new(a.X + b.X, a.Y + b.Y);
            public static bool operator ==(Cell a, Cell b) => a.X == b.X && a.Y == b.Y;
            public static bool operator !=(Cell a, Cell b) => !(a == b);
            public override bool Equals(object? o) => o is Cell c && this == c;
            /// <summary>
            /// 397 spreads X before the XOR so that mirrored cells such as (1,2) and (2,1) usually
            /// hash differently.
            /// </summary>
            public override int GetHashCode() => X * 397 ^ Y;
        }

        static readonly Cell Up = new(0, -1), Down = new(0, 1), LeftDir = new(-1, 0), Right = new(1, 0);
        static readonly Cell[] Dirs = { Up, Right, Down, LeftDir };

        List<Cell> body = new();
        List<Cell> prevBody = new();          // đầu của hai nước, để nội suy cho mượt
        Queue<Cell> inputs = new();
        Cell dir = Right;
        Cell food, bonus = new(-1, -1);
        int cols, rows, grow;
        double interval = 0.10, cell, ox, oy;
        double stepT, deadT, bonusT;
        bool dead;

        public int Score, Best, MaxLength, Deaths, Eaten;

        internal class Particle { public double X, Y, VX, VY, Life; public Color C; }
        List<Particle> parts = new();

        public SnakeWindow(bool autoPlay, long durationMs, Func<bool> stop, Action<TimeSpan> tick)
            : base(autoPlay, durationMs, stop, tick, "Rắn săn mồi - CydaLio") { }

        // ------------------------------------------------------------------ Board

        void LayoutBoard()
        {
            double needTop = 64, needBottom = 40;
            double availH = H - needTop - needBottom;
            double availW = W;

            // Grid size is fixed the first time layout runs. Later calls, such as after a resize,
            // only rescale the cell size and re-centre the board.
            if (cols == 0)
            {
                // The cell size aims for roughly 42 columns by 24 rows, but never goes below 16 px
                // when choosing the grid.
                cell = Math.Max(16, Math.Min(availW / 42, availH / 24));
                cols = Math.Max(12, (int)(availW / cell) - 2);
                rows = Math.Max(10, (int)(availH / cell) - 1);
            }
            // After the grid is chosen, cells may shrink as far as 6 px so the fixed grid still
            // fits the window.
            cell = Math.Max(6, Math.Min((availW - 20) / cols, availH / rows));
            ox = (W - cols * cell) / 2;
            oy = needTop + (availH - rows * cell) / 2;
        }

        // ------------------------------------------------------------------ Game

        void NewGame()
        {
            body.Clear();
            int sy = rows / 2, sx = cols / 4;
            for (int i = 0; i < 4; i++) body.Add(new Cell(sx - i, sy));
            prevBody = new List<Cell>(body);
            dir = Right;
            inputs.Clear();
            grow = 0; Score = 0; dead = false; deadT = 0; stepT = 0;
            interval = 0.1;
            bonus = new Cell(-1, -1);
            SpawnFood();
        }

        bool Inside(Cell p) => p.X >= 0 && p.Y >= 0 && p.X < cols && p.Y < rows;

        Cell RandomFree()
        {
            var occ = new HashSet<Cell>(body);
            // Random tries come first. The grid scan after them picks the first cell not covered
            // by the body, but it does not exclude food or bonus.
            for (int tries = 0; tries < 2000; tries++)
            {
                var c = new Cell(rnd.Next(cols), rnd.Next(rows));
                if (!occ.Contains(c) && c != food && c != bonus) return c;
            }
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                    if (!occ.Contains(new Cell(x, y))) return new Cell(x, y);
            return new Cell(-1, -1);
        }

        void SpawnFood()
        {
            food = RandomFree();
            // Bonus food only appears after at least one regular food has been eaten, when no
            // bonus is active, with a 1-in-5 chance each time food spawns.
            if (bonus.X < 0 && Eaten > 0 && rnd.Next(5) == 0)
            {
                bonus = RandomFree();
                bonusT = 7;
            }
        }

        protected override void Step(float dt)
        {
            if (!ready)
            {
                // Setup is put off until the window has a real size, so the layout never divides a
                // tiny or zero area.
                if (W < 100 || H < 100) return;
                LayoutBoard();
                NewGame();
                ready = true;
                return;
            }
            LayoutBoard();

            // hạt nổ chạy liên tục
            StepParticles(parts, dt);

            if (dead)
            {
                deadT += dt;
                if (auto && deadT > 1.6) NewGame();   // tự chơi thì chết rồi tự bắt đầu lại
                return;
            }

            if (bonus.X >= 0)
            {
                bonusT -= dt;
                if (bonusT <= 0) bonus = new Cell(-1, -1);
            }

            stepT += dt;
            // có thể phải đi nhiều bước trong một khung hình (frame bị chậm), vẫn theo đồng hồ
            while (stepT >= interval && !dead)
            {
                stepT -= interval;
                Tick();
            }
        }

        void Tick()
        {
            // The copy taken before moving is what Draw interpolates from.
            prevBody = new List<Cell>(body);
            if (auto) dir = AiDir();
            else
            {
                // nhận hướng hợp lệ tiếp theo trong hàng đợi, không cho quay 180 độ
                while (inputs.Count > 0)
                {
                    var d = inputs.Dequeue();
                    // Queued reversals are thrown away one by one until a valid turn is found. The
                    // rest of the queue waits for later steps, so quick key presses are applied
                    // one per step.
                    if (d.X != -dir.X || d.Y != -dir.Y) { dir = d; break; }
                }
            }

            var head = body[0] + dir;
            // tailLeaves is true when grow is 0, meaning the tail will be removed this step, so the
            // loop below skips the last body cell and the head may move into the cell the tail is
            // leaving. When the snake is still growing, the tail stays put and counts as a
            // collision.
            bool tailLeaves = grow == 0;
            // đuôi sẽ rời đi, nên ô cuối cùng vẫn đi vào được (trừ khi đang lớn)
            for (int i = 0; i < body.Count - (tailLeaves ? 1 : 0); i++)
                if (body[i] == head) { Die(); return; }
            if (!Inside(head)) { Die(); return; }

            body.Insert(0, head);
            if (head == food)
            {
                grow++;
                Eaten++;
                Score += 10;
                Burst(head, Color.FromRgb(248, 113, 113), 14);
                SpawnFood();
            }
            else if (head == bonus)
            {
                grow += 3;
                Score += 50;
                Burst(head, Color.FromRgb(250, 204, 21), 24);
                bonus = new Cell(-1, -1);
            }

            // Growth is paid out one step at a time. Food adds 1 and bonus food adds 3, so after
            // bonus food the tail stays in place for three steps and the body gets three cells
            // longer.
            if (grow > 0) grow--;
            else body.RemoveAt(body.Count - 1);

            MaxLength = Math.Max(MaxLength, body.Count);
            Best = Math.Max(Best, Score);
            // Speed depends only on length. At 4 cells the interval is 0.1 - 0.0028 = 0.0972 s.
            // The 0.045 s floor is reached at about 79 cells.
            interval = Math.Max(0.045, 0.1 - body.Count * 0.0007);

            // RandomFree returns (-1, -1) when no free cell is left. A full board therefore ends
            // the round through Die, the same way a crash does.
            if (food.X < 0) Die();   // thắng (board đầy) cũng xử lý như hết đường
        }

        /// <summary>Hạt nổ bay chậm dần rồi tắt (dùng chung với Phá gạch).</summary>
        internal static void StepParticles(List<Particle> parts, float dt)
        {
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var p = parts[i];
                p.Life -= dt;
                if (p.Life <= 0) { parts.RemoveAt(i); continue; }
                p.X += p.VX * dt; p.Y += p.VY * dt;
                p.VX *= 0.94; p.VY *= 0.94;
            }
        }

        void Die()
        {
            dead = true; deadT = 0; Deaths++;
            Burst(body[0], Color.FromRgb(148, 163, 184), 30);
        }

        void Burst(Cell c, Color col, int n)
        {
            double px = ox + (c.X + .5) * cell, py = oy + (c.Y + .5) * cell;
            for (int i = 0; i < n; i++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                double sp = cell * (2 + rnd.NextDouble() * 6);
                parts.Add(new Particle { X = px, Y = py, VX = Math.Cos(ang) * sp, VY = Math.Sin(ang) * sp,
                                         Life = .3 + rnd.NextDouble() * .4, C = col });
            }
        }

        // ------------------------------------------------------------------ AI

        /// <summary>BFS từ start tới goal, tránh blocked. Trả về đường (không gồm start).</summary>
        List<Cell>? Bfs(Cell start, Cell goal, HashSet<Cell> blocked)
        {
            var prev = new Dictionary<Cell, Cell>();
            var q = new Queue<Cell>();
            q.Enqueue(start); prev[start] = start;
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                if (c == goal)
                {
                    var path = new List<Cell>();
                    while (c != start) { path.Add(c); c = prev[c]; }
                    path.Reverse();
                    return path;
                }
                foreach (var d in Dirs)
                {
                    var n = c + d;
                    if (!Inside(n) || prev.ContainsKey(n)) continue;
                    if (blocked.Contains(n) && n != goal) continue;
                    prev[n] = c;
                    q.Enqueue(n);
                }
            }
            return null;
        }

        /// <summary>Không gian rảnh còn lại nếu rắn đi vào ô start (flood-fill).</summary>
        int Flood(Cell start, HashSet<Cell> blocked)
        {
            var seen = new HashSet<Cell> { start };
            var q = new Queue<Cell>();
            q.Enqueue(start);
            // The fill stops near 2000 cells, so on very large boards space is capped and only
            // roughly compared.
            while (q.Count > 0 && seen.Count < 2000)
            {
                var c = q.Dequeue();
                foreach (var d in Dirs)
                {
                    var n = c + d;
                    if (!Inside(n) || blocked.Contains(n) || !seen.Add(n)) continue;
                    q.Enqueue(n);
                }
            }
            return seen.Count;
        }

        /// <summary>
        /// Sau khi thực hiện đường này, còn đi tới rồi từ đó ra được đuôi hay không.
        /// Nếu không thì đoạn đầu đường này là ô chết -> tránh.
        /// </summary>
        bool SafeAfter(List<Cell> path)
        {
            var traj = new List<Cell>();        // đầu rắn: đi từng ô một
            // The path is added farthest first, so traj[0] is the head's position at the goal.
            // After it come the old body cells the body will still fill, in order.
            for (int i = path.Count - 1; i >= 0; i--) traj.Add(path[i]);
            traj.AddRange(body);                // rồi thân đi theo, y hệt như trò chơi thật
            // The real length on arrival counts the cell added by this move plus any pending
            // growth. Cutting the trajectory to that length drops the tail cells that will have
            // moved off by then.
            int len = body.Count + 1 + grow;    // chiều dài thực tế khi tới đó
            if (traj.Count > len) traj.RemoveRange(len, traj.Count - len);

            var blocked = new HashSet<Cell>(traj);
            // The tail cell is unblocked because it is the BFS goal. The head cell is unblocked
            // because it is the BFS start. BFS also lets a blocked goal through, so the tail is
            // the cell the path has to reach.
            blocked.Remove(traj[^1]);           // đuôi trên đường đi của nó là an toàn
            blocked.Remove(traj[0]);
            // A path counts as safe only if, after eating, the head can still reach its own tail.
            // Following the tail keeps a way out open.
            return Bfs(traj[0], traj[^1], blocked) != null;
        }

        Cell AiDir()
        {
            var head = body[0];
            var blocked = new HashSet<Cell>(body);
            // The tail may be entered only when it leaves this step, which matches the collision
            // rule in Tick.
            if (grow == 0) blocked.Remove(body[^1]);

            // sắp xếp các mục tiêu: mồi đặc biệt (nếu còn) ưu tiên hơn mồi thường
            var targets = new List<Cell>();
            if (bonus.X >= 0) targets.Add(bonus);
            targets.Add(food);

            foreach (var t in targets)
            {
                var path = Bfs(head, t, blocked);
                // An empty path means the head is already on the target, so there is no first step
                // to take.
                if (path == null || path.Count == 0) continue;
                // The bonus is skipped if reaching it takes longer than its remaining time. The
                // cost is steps times the current interval.
                if (t == bonus && path.Count * interval > bonusT) continue;   // tới không kịp
                if (SafeAfter(path)) return new Cell(path[0].X - head.X, path[0].Y - head.Y);
            }

            // Không có nước "an toàn": chọn hướng giữ được nhiều không gian nhất,
            // và ưu tiên hướng còn đi được ra đuôi (giống kịch bản cả hai cùng chết)
            var tail = body[^1];
            // blockedT always frees the tail, whatever the growth state, so it only judges whether
            // the tail can be reached.
            var blockedT = new HashSet<Cell>(body); blockedT.Remove(tail);
            // If no direction is inside and unblocked, the current direction is kept and the next
            // step ends the game.
            var best = dir; int bestScore = int.MinValue;
            foreach (var d in Dirs)
            {
                var n = head + d;
                if (!Inside(n) || blocked.Contains(n)) continue;

                // tạm đặt đầu vào ô đó để flood-fill
                var b2 = new HashSet<Cell>(blocked) { n };
                int space = Flood(n, b2);
                var hasTail = Bfs(n, tail, blockedT);
                // Reaching the tail adds 5000, which outweighs space unless space differs by 500
                // cells or more. Among moves that can reach the tail, a longer route to it scores
                // slightly higher.
                int score = space * 10 + (hasTail != null ? 5000 + hasTail.Count : 0);
                if (score > bestScore) { bestScore = score; best = d; }
            }
            return best;
        }

        // ------------------------------------------------------------------ Input

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Cell d = new(0, 0);
            switch (e.Key)
            {
                case Key.Escape: Close(); return;
                case Key.T: auto = !auto; inputs.Clear(); e.Handled = true; return;
                case Key.Enter: case Key.Space: if (dead) NewGame(); e.Handled = true; return;
                case Key.Up: case Key.W: d = Up; break;
                case Key.Down: case Key.S: d = Down; break;
                case Key.Left: case Key.A: d = LeftDir; break;
                case Key.Right: case Key.D: d = Right; break;
            }
            if ((d.X != 0 || d.Y != 0) && !auto)
            {
                // No more than three turns are queued, so the snake does not lag far behind held
                // or repeated keys.
                if (inputs.Count < 3) inputs.Enqueue(d);   // nhớ tối đa 3 phím để đổi hướng nhanh
            }
            e.Handled = true;
        }

        // ------------------------------------------------------------------ Draw

        Point Center(Cell p) => new(ox + (p.X + .5) * cell, oy + (p.Y + .5) * cell);

        public override void Draw(DrawingContext dc)
        {
            double w = W, h = H;
            dc.DrawRectangle(GameDraw.Br(Color.FromRgb(15, 23, 42)), null, new Rect(0, 0, w, h));
            if (!ready) return;

            // ô lưới
            var cA = GameDraw.Br(Color.FromRgb(22, 33, 55));
            var cB = GameDraw.Br(Color.FromRgb(26, 38, 62));
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                    dc.DrawRectangle(((x + y) % 2 == 0 ? cA : cB), null,
                        new Rect(ox + x * cell, oy + y * cell, cell, cell));
            dc.DrawRectangle(null, new Pen(GameDraw.Br(Color.FromRgb(71, 85, 105)), 3),
                new Rect(ox - 2, oy - 2, cols * cell + 4, rows * cell + 4));

            var t = total.Elapsed.TotalSeconds;

            // mồi: nhấp nháy + hào quang + lá
            var fp = Center(food);
            var pulse = 1 + Math.Sin(t * 6) * 0.08;
            double rad = cell * .38 * pulse;
            dc.DrawEllipse(GameDraw.Br(Color.FromArgb(50, 248, 113, 113)), null, fp, rad * 1.8, rad * 1.8);
            dc.DrawEllipse(GameDraw.Br(Color.FromRgb(239, 68, 68)), null, fp, rad, rad);
            dc.DrawEllipse(GameDraw.Br(Color.FromRgb(74, 222, 128)), null,
                new Point(fp.X + rad * .35, fp.Y - rad * 1.1), rad * .35, rad * .22);

            if (bonus.X >= 0)
            {
                var bp = Center(bonus);
                double br = cell * .42 * (1 + Math.Sin(t * 10) * 0.1);
                dc.DrawEllipse(GameDraw.Br(Color.FromRgb(250, 204, 21)), null, bp, br, br);
                // vòng đếm ngược
                GameDraw.Arc(dc, new Pen(GameDraw.Br(Color.FromRgb(253, 230, 138)), 2.5), bp, br * 1.5, -90, 360 * (bonusT / 7.0));
            }

            // rắn: nội suy giữa hai nước để chuyển động trơn tru ở mọi tốc độ
            double a = dead ? 1 : Math.Min(1, stepT / interval);
            int n = body.Count;
            var pts = new Point[n];
            for (int i = 0; i < n; i++)
            {
                var cur = Center(body[i]);
                // A cell that is new since the last step has no previous position, so it is drawn
                // in place.
                var pr = i < prevBody.Count ? Center(prevBody[i]) : cur;
                pts[i] = new Point(pr.X + (cur.X - pr.X) * a, pr.Y + (cur.Y - pr.Y) * a);
            }

            // thân: nối các chấm tròn đúng theo lưới, dày dần ra phía cuối
            for (int i = n - 1; i >= 1; i--)
            {
                double f = (double)i / Math.Max(1, n - 1);
                byte g = (byte)(dead ? 116 : 222 - 94 * f), b2 = (byte)(dead ? 139 : 128 - 67 * f);
                var pen = new Pen(GameDraw.Br(Color.FromRgb(dead ? (byte)100 : (byte)(74 - 53 * f), g, b2)),
                    cell * (0.78 - 0.18 * f)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                dc.DrawLine(pen, pts[i], pts[i - 1]);
            }

            // đầu + mắt
            var hp = pts[0];
            double hr = cell * .45;
            dc.DrawEllipse(GameDraw.Br(dead ? Color.FromRgb(148, 163, 184) : Color.FromRgb(134, 239, 172)), null, hp, hr, hr);
            // (ea, eb) moves the eyes forward along dir. (px2, py2) is dir turned 90 degrees,
            // which sets the eyes apart sideways.
            double ea = dir.X * hr * .35, eb = dir.Y * hr * .35, px2 = -dir.Y * hr * .45, py2 = dir.X * hr * .45;
            double er = hr * .24;
            for (int s = -1; s <= 1; s += 2)
            {
                double ex = hp.X + ea + px2 * s, ey = hp.Y + eb + py2 * s;
                dc.DrawEllipse(GameDraw.Br(Colors.White), null, new Point(ex, ey), er, er);
                dc.DrawEllipse(GameDraw.Br(Color.FromRgb(15, 23, 42)), null,
                    new Point(ex + dir.X * er * .3, ey + dir.Y * er * .3), er * .5, er * .5);
            }

            foreach (var p in parts)
                dc.DrawEllipse(GameDraw.Br(GameDraw.A(p.C, (byte)(255 * Math.Min(1, p.Life * 3)))), null, new Point(p.X, p.Y), 3, 3);

            // bảng tin
            var info = $"RẮN SĂN MỒI      Điểm: {Score}      Độ dài: {body.Count}      Kỷ lục: {Best}      FPS: {fps:0}";
            GameDraw.Text(dc, info, 12, true, Brushes.White, new Rect(0, 14, w, 36), TextAlignment.Center, Ppd);

            var hint = auto ? $"MÁY TỰ CHƠI" + (durationMs > 0 ? $"  -  còn {Remaining()}" : "") + "     (T: tự điều khiển,  Esc: thoát)"
                            : "Phím mũi tên / W A S D để điều khiển   •   T: cho máy chơi   •   Esc: thoát   •   Mồi vàng: +50 điểm, có hạn giờ";
            GameDraw.Text(dc, hint, 10, false, GameDraw.Br(Color.FromRgb(148, 163, 184)), new Rect(0, h - 32, w, 26), TextAlignment.Center, Ppd);

            if (dead)
            {
                GameDraw.Text(dc, $"THUA RỒI!  {Score} điểm" + (auto ? "" : "\nNhấn Space để chơi lại"), 34, true, Brushes.White,
                    new Rect(0, H / 2 - 60, w, 120), TextAlignment.Center, Ppd);
            }
        }
    }
}
