using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CydaLio.Services
{
    /// <summary>
    /// Phá gạch. Game thuần + AI tự chơi: thanh đỡ luôn bám theo bóng, mỗi lần đỡ lệch tâm một chút
    /// (ngẫu nhiên) để bóng bay xiên lên phá gạch. Sân tính theo toạ độ logic 1000 x 640, vẽ co giãn theo cửa sổ.
    /// </summary>
    public sealed class BreakoutWindow : GameWindowBase
    {
        const double FW = 1000, FH = 640;
        const int Cols = 10, RowsN = 6;
        const double BrickW = 92, BrickH = 26, Gap = 6, BrickTop = 70;
        const double PadY = FH - 40, PadH = 14, Ball = 9;

        class Brick { public Rect R; public int Hp; public Color C; }

        static readonly Color[] RowColors =
        {
            Color.FromRgb(248, 113, 113), Color.FromRgb(251, 146, 60), Color.FromRgb(250, 204, 21),
            Color.FromRgb(74, 222, 128), Color.FromRgb(96, 165, 250), Color.FromRgb(192, 132, 252)
        };

        readonly List<Brick> bricks = new();
        readonly List<SnakeWindow.Particle> parts = new();
        double padX = FW / 2, padW = 140, aim;           // aim: độ lệch tâm AI định đỡ
        double bx, by, vx, vy, speed;
        bool launched, dead, keyL, keyR;
        double waitT, deadT;
        double sc = 1, ox, oy;                              // logic -> màn hình

        public int Score, Best, Deaths, Level = 1;

        public BreakoutWindow(bool autoPlay, long durationMs, Func<bool>? stop, Action<TimeSpan>? tick)
            : base(autoPlay, durationMs, stop, tick, "Phá gạch - CydaLio") { }

        // ------------------------------------------------------------------ Game

        void LayoutField()
        {
            double availW = W - 40, availH = H - 64 - 40;
            sc = Math.Max(0.2, Math.Min(availW / FW, availH / FH));
            ox = (W - FW * sc) / 2;
            oy = 64 + (availH - FH * sc) / 2;
        }

        void NewGame()
        {
            Score = 0; Level = 1; dead = false; deadT = 0;
            BuildLevel();
        }

        void BuildLevel()
        {
            bricks.Clear();
            double left = (FW - (Cols * BrickW + (Cols - 1) * Gap)) / 2;
            for (int r = 0; r < RowsN; r++)
                for (int c = 0; c < Cols; c++)
                    bricks.Add(new Brick
                    {
                        R = new Rect(left + c * (BrickW + Gap), BrickTop + r * (BrickH + Gap), BrickW, BrickH),
                        // Từ màn 2, hai hàng trên cùng cần 2 lần chạm.
                        Hp = Level >= 2 && r < 2 ? 2 : 1,
                        C = RowColors[r]
                    });
            // Bóng nhanh dần theo màn, tối đa 800 (thanh đỡ AI đi 1100 nên luôn đuổi kịp).
            speed = Math.Min(800, 480 + (Level - 1) * 50);
            ResetBall();
        }

        void ResetBall()
        {
            launched = false; waitT = 0;
            bx = padX; by = PadY - Ball - 1;
            vx = vy = 0;
        }

        void Launch()
        {
            launched = true;
            double a = (rnd.NextDouble() - 0.5) * 1.0;   // lệch tối đa ~29 độ
            vx = speed * Math.Sin(a); vy = -speed * Math.Cos(a);
        }

        protected override void Step(float dt)
        {
            if (!ready)
            {
                // Chờ cửa sổ có kích thước thật mới dựng sân.
                if (W < 100 || H < 100) return;
                LayoutField();
                NewGame();
                ready = true;
                return;
            }
            LayoutField();

            SnakeWindow.StepParticles(parts, dt);

            if (dead)
            {
                deadT += dt;
                if (auto && deadT > 1.6) NewGame();   // tự chơi thì thua rồi tự chơi lại
                return;
            }

            // thanh đỡ
            double target = padX;
            if (auto) target = (launched ? bx : padX) - aim;
            else if (keyL || keyR) target = padX + ((keyR ? 1 : 0) - (keyL ? 1 : 0)) * 2000;
            else if (mouseX is double mx) target = mx;
            double maxMove = (auto ? 1100 : 900) * dt;
            padX += Math.Max(-maxMove, Math.Min(maxMove, target - padX));
            padX = Math.Max(padW / 2, Math.Min(FW - padW / 2, padX));

            if (!launched)
            {
                bx = padX; by = PadY - Ball - 1;
                waitT += dt;
                if (auto && waitT > 0.6) Launch();
                return;
            }

            // chia nhỏ bước để bóng nhanh không xuyên qua gạch
            int n = Math.Max(1, (int)Math.Ceiling(speed * dt / (Ball * 0.8)));
            double h = dt / (double)n;
            for (int i = 0; i < n && launched && !dead; i++) Move(h);

            Best = Math.Max(Best, Score);
        }

        void Move(double h)
        {
            bx += vx * h; by += vy * h;

            if (bx < Ball) { bx = Ball; vx = Math.Abs(vx); }
            if (bx > FW - Ball) { bx = FW - Ball; vx = -Math.Abs(vx); }
            if (by < Ball) { by = Ball; vy = Math.Abs(vy); }

            // thanh đỡ: góc bật ra theo chỗ chạm, mép thanh = 60 độ
            if (vy > 0 && by + Ball >= PadY && by - Ball <= PadY + PadH && Math.Abs(bx - padX) <= padW / 2 + Ball)
            {
                double off = Math.Max(-1, Math.Min(1, (bx - padX) / (padW / 2)));
                double a = off * Math.PI / 3;
                vx = speed * Math.Sin(a); vy = -speed * Math.Cos(a);
                by = PadY - Ball;
                aim = (rnd.NextDouble() - 0.5) * padW * 0.7;
                return;
            }

            if (by - Ball > FH) { Die(); return; }

            for (int i = 0; i < bricks.Count; i++)
            {
                var b = bricks[i];
                double cx = Math.Max(b.R.Left, Math.Min(bx, b.R.Right)), cy = Math.Max(b.R.Top, Math.Min(by, b.R.Bottom));
                double dx = bx - cx, dy = by - cy;
                if (dx * dx + dy * dy > Ball * Ball) continue;
                // Chạm cạnh bên thì đổi chiều ngang, chạm cạnh trên/dưới thì đổi chiều dọc.
                if (Math.Abs(dx) > Math.Abs(dy)) vx = dx > 0 ? Math.Abs(vx) : -Math.Abs(vx);
                else vy = dy > 0 ? Math.Abs(vy) : -Math.Abs(vy);
                if (--b.Hp <= 0)
                {
                    bricks.RemoveAt(i);
                    Score += 10 * Level;
                    Burst(b.R.Left + b.R.Width / 2, b.R.Top + b.R.Height / 2, b.C, 14);
                }
                else Burst(bx, by, Colors.White, 5);
                break;
            }

            if (bricks.Count == 0)
            {
                Score += 100 * Level;
                Level++;
                BuildLevel();
            }
        }

        void Die()
        {
            dead = true; deadT = 0; Deaths++;
            Burst(bx, FH - 10, Color.FromRgb(148, 163, 184), 30);
            launched = false;
        }

        void Burst(double x, double y, Color col, int n)
        {
            for (int i = 0; i < n; i++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                double sp = 60 + rnd.NextDouble() * 240;
                parts.Add(new SnakeWindow.Particle { X = x, Y = y, VX = Math.Cos(ang) * sp, VY = Math.Sin(ang) * sp,
                                         Life = .3 + rnd.NextDouble() * .4, C = col });
            }
        }

        // ------------------------------------------------------------------ Input

        double? mouseX;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (sc > 0) mouseX = (e.GetPosition((IInputElement)Content).X - ox) / sc;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.Key)
            {
                case Key.Escape: Close(); return;
                case Key.T: auto = !auto; keyL = keyR = false; mouseX = null; break;
                case Key.Enter: case Key.Space:
                    if (dead) NewGame();
                    else if (!launched && !auto) Launch();
                    break;
                case Key.Left: case Key.A: keyL = true; mouseX = null; break;
                case Key.Right: case Key.D: keyR = true; mouseX = null; break;
            }
            e.Handled = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key == Key.Left || e.Key == Key.A) keyL = false;
            if (e.Key == Key.Right || e.Key == Key.D) keyR = false;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!launched && !auto && !dead) Launch();
        }

        // ------------------------------------------------------------------ Draw

        public override void Draw(DrawingContext dc)
        {
            double w = W, h = H;
            dc.DrawRectangle(GameDraw.Br(Color.FromRgb(15, 23, 42)), null, new Rect(0, 0, w, h));
            if (!ready) return;

            dc.PushTransform(new MatrixTransform(sc, 0, 0, sc, ox, oy));
            dc.DrawRectangle(GameDraw.Br(Color.FromRgb(22, 33, 55)), new Pen(GameDraw.Br(Color.FromRgb(71, 85, 105)), 3 / sc),
                new Rect(0, 0, FW, FH));

            foreach (var b in bricks)
            {
                var c = b.Hp > 1 ? b.C : GameDraw.A(b.C, 210);
                dc.DrawRoundedRectangle(GameDraw.Br(c), b.Hp > 1 ? new Pen(Brushes.White, 2) : null, b.R, 5, 5);
                dc.DrawRectangle(GameDraw.Br(Color.FromArgb(60, 255, 255, 255)), null, new Rect(b.R.X + 4, b.R.Y + 3, b.R.Width - 8, 5));
            }

            // thanh đỡ + bóng có hào quang
            dc.DrawRoundedRectangle(GameDraw.Br(Color.FromRgb(56, 189, 248)), null,
                new Rect(padX - padW / 2, PadY, padW, PadH), PadH / 2, PadH / 2);
            var bc = new Point(bx, by);
            dc.DrawEllipse(GameDraw.Br(Color.FromArgb(50, 255, 255, 255)), null, bc, Ball * 2, Ball * 2);
            dc.DrawEllipse(dead ? GameDraw.Br(Color.FromRgb(148, 163, 184)) : Brushes.White, null, bc, Ball, Ball);

            foreach (var p in parts)
                dc.DrawEllipse(GameDraw.Br(GameDraw.A(p.C, (byte)(255 * Math.Min(1, p.Life * 3)))), null, new Point(p.X, p.Y), 3, 3);
            dc.Pop();

            // bảng tin
            var info = $"PHÁ GẠCH      Điểm: {Score}      Màn: {Level}      Gạch còn: {bricks.Count}      Kỷ lục: {Best}      FPS: {fps:0}";
            GameDraw.Text(dc, info, 12, true, Brushes.White, new Rect(0, 14, w, 36), TextAlignment.Center, Ppd);

            var hint = auto ? $"MÁY TỰ CHƠI" + (durationMs > 0 ? $"  -  còn {Remaining()}" : "") + "     (T: tự điều khiển,  Esc: thoát)"
                            : "Chuột / phím mũi tên / A D để di chuyển   •   Space hoặc bấm chuột: phát bóng   •   T: cho máy chơi   •   Esc: thoát";
            GameDraw.Text(dc, hint, 10, false, GameDraw.Br(Color.FromRgb(148, 163, 184)), new Rect(0, h - 32, w, 26), TextAlignment.Center, Ppd);

            if (dead)
            {
                GameDraw.Text(dc, $"THUA RỒI!  {Score} điểm" + (auto ? "" : "\nNhấn Space để chơi lại"), 34, true, Brushes.White,
                    new Rect(0, H / 2 - 60, w, 120), TextAlignment.Center, Ppd);
            }
        }
    }
}
