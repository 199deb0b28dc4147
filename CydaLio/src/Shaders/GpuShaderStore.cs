/*
 * Compiles HLSL source into Direct3D shader bytecode through d3dcompiler_47 and keeps the result
 * for the rest of the process, keyed by shader name, entry point and profile. GetOrCompile builds
 * the key. If a file with the shader's name exists in the application's Shaders folder, its text
 * is used in place of the fallback passed in, and the chosen text goes to CompileHlsl. CompileHlsl
 * calls D3DCompile and gets back COM blob objects, whose methods it calls by vtable slot through
 * Fn. It copies the code blob into a managed array and releases each blob once its bytes or error
 * text have been read. Three HLSL programs are held as public string constants: a floating-point
 * compute loop, a buffer pattern write and verify pair, and a ray-marched full-screen scene.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace CydaLio.Shaders
{
    /// <summary>
    /// Static holder with no instance state. Its only shared state is BytecodeCache, so every
    /// caller in the process sees the same compiled arrays.
    /// </summary>
    public static class GpuShaderStore
    {
        /// <summary>
        /// Maps "name:entry:profile" keys to compiled bytecode. The ordinal ignore-case comparer
        /// makes keys that differ only in letter case share one entry. Entries are never removed. A
        /// compile that throws stores nothing, so the next request for that key compiles again.
        /// Callers get the stored array itself, so writing into it changes what later callers
        /// receive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> BytecodeCache = new(StringComparer.OrdinalIgnoreCase);

        #region NATIVE_DX_INTEROP
        /// <summary>
        /// Signature of the blob's GetBufferPointer method as called through the vtable. The object
        /// pointer is passed explicitly as the first argument, and the return value is the start of
        /// the blob's data.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint BlobPtrFn(nint self);
        /// <summary>
        /// Signature of the blob's GetBufferSize method, vtable slot 4, which returns the data
        /// length in bytes as a native unsigned integer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nuint BlobSizeFn(nint self);
        /// <summary>
        /// Signature of IUnknown Release, vtable slot 2. The reference count it returns is
        /// discarded by the Release helper below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(nint self);

        /// <summary>
        /// Strings are marshalled as ANSI. CompileHlsl passes zero for both nint parameters before
        /// the entry point, so no macro definitions and no include handler reach the compiler. On
        /// return, code and errors hold blob pointers, or zero, and the caller must release any
        /// non-zero one.
        /// </summary>
        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
        private static extern int D3DCompile(
            [MarshalAs(UnmanagedType.LPStr)] string src, nuint size,
            [MarshalAs(UnmanagedType.LPStr)] string name,
            nint defines, nint include,
            [MarshalAs(UnmanagedType.LPStr)] string entry,
            [MarshalAs(UnmanagedType.LPStr)] string target,
            uint f1, uint f2, out nint code, out nint errors);
        #endregion
        #region SHADER_SOURCES
        /// <summary>
        /// Compute workload with 256-thread groups. ctrlBuf[0] supplies a seed and ctrlBuf[1] an
        /// iteration count, where 0 means 4096. Each thread XORs its dispatch index with the seed
        /// and masks the result into 0..4095 to pick four starting values. It then runs eight
        /// chained mad steps per iteration, so the default count gives 32768 dependent
        /// multiply-adds on each of the four components. The final bits are mixed with multipliers
        /// 3, 5 and 7 into one uint at outBuf[id.x], so outBuf needs an element for every
        /// dispatched thread.
        /// </summary>
        public const string Fp32ComputeHlsl = @"RWStructuredBuffer<uint> outBuf : register(u0);
RWStructuredBuffer<uint> ctrlBuf : register(u1);

[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    uint seed = ctrlBuf[0];
    uint iters = ctrlBuf[1];
    if (iters == 0u) iters = 4096u;

    uint tid = (id.x ^ seed) & 4095u;
    float4 v = float4(
        1.0 + tid * 0.000125,
        1.1 + tid * 0.000100,
        1.2 + tid * 0.000075,
        1.3 + tid * 0.000050);

    const float4 m = float4(0.99990, 0.99991, 0.99992, 0.99993);
    const float4 a = float4(0.00010, 0.00011, 0.00012, 0.00013);

    [loop]
    for (uint i = 0u; i < iters; i++)
    {
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
    }

    outBuf[id.x] = asuint(v.x) ^ (asuint(v.y) * 3u) ^ (asuint(v.z) * 5u) ^ (asuint(v.w) * 7u);
}";

        /// <summary>
        /// Two entry points share ctrlBuf: [4] is the mode, [5] the seed and [6] the block index,
        /// while [0] counts mismatches and [1] to [3] hold the index, expected value and actual
        /// value of one of them. Each thread covers four consecutive uints, so one group spans 1024
        /// elements. MakePattern in mode 0 returns the seed. Mode 1 rotates 0x00010001 left by
        /// (idx+blockIdx)&amp;31 and inverts odd indices; for example, idx 3 and block 0 give
        /// ~0x00080008 ^ seed. Other modes hash with xorshift. CSVerify recomputes the pattern, so
        /// [4] to [6] must still hold the values CSWrite used. Only the thread that sees a previous
        /// count of 0 fills [1] to [3], and the shader never clears [0].
        /// </summary>
        public const string VramPatternHlsl = @"RWStructuredBuffer<uint> vramBuf : register(u0);
RWStructuredBuffer<uint> ctrlBuf : register(u1);

uint MakePattern(uint idx, uint mode, uint seed, uint blockIdx)
{
    if (mode == 0u) return seed;
    if (mode == 1u)
    {
        uint s = (idx + blockIdx) & 31u;
        uint rot = (s == 0u) ? 0x00010001u : ((0x00010001u << s) | (0x00010001u >> (32u - s)));
        return ((idx & 1u) != 0u ? ~rot : rot) ^ seed;
    }
    uint x = idx ^ (blockIdx * 0x9E3779B9u) ^ seed;
    x ^= x << 13;
    x ^= x >> 17;
    x ^= x << 5;
    return x;
}

[numthreads(256, 1, 1)]
void CSWrite(uint3 id : SV_DispatchThreadID)
{
    uint mode = ctrlBuf[4];
    uint seed = ctrlBuf[5];
    uint blockIdx = ctrlBuf[6];
    uint baseIdx = id.x * 4u;

    vramBuf[baseIdx + 0u] = MakePattern(baseIdx + 0u, mode, seed, blockIdx);
    vramBuf[baseIdx + 1u] = MakePattern(baseIdx + 1u, mode, seed, blockIdx);
    vramBuf[baseIdx + 2u] = MakePattern(baseIdx + 2u, mode, seed, blockIdx);
    vramBuf[baseIdx + 3u] = MakePattern(baseIdx + 3u, mode, seed, blockIdx);

    if (id.x == 0u) ctrlBuf[7] = seed ^ 0xA5A5A5A5u;
}

[numthreads(256, 1, 1)]
void CSVerify(uint3 id : SV_DispatchThreadID)
{
    uint mode = ctrlBuf[4];
    uint seed = ctrlBuf[5];
    uint blockIdx = ctrlBuf[6];
    uint baseIdx = id.x * 4u;

    [unroll]
    for (uint k = 0u; k < 4u; k++)
    {
        uint idx = baseIdx + k;
        uint expVal = MakePattern(idx, mode, seed, blockIdx);
        uint actVal = vramBuf[idx];
        if (actVal != expVal)
        {
            uint prev = 0u;
            InterlockedAdd(ctrlBuf[0], 1u, prev);
            if (prev == 0u)
            {
                ctrlBuf[1] = idx;
                ctrlBuf[2] = expVal;
                ctrlBuf[3] = actVal;
            }
        }
    }
}";

        /// <summary>
        /// VSCelestial builds one oversized triangle from SV_VertexID alone. Vertices 0, 1 and 2
        /// give uv (0,0), (2,0) and (0,2) and clip positions (-1,1), (3,1) and (-1,-3), which
        /// together cover the screen, so three vertices and no vertex buffer are enough.
        /// PSCelestial takes time from Params0.x and aspect from Params0.w, raised to at least 1.
        /// It orbits the camera and ray-marches MapScene for up to 84 steps, advancing 0.82 of each
        /// distance and stopping below 0.0014 or beyond 16.5. MapScene returns a distance and a
        /// material: 1 core, 2 rings, 3 pillars, 4 floor.
        /// </summary>
        public const string CelestialCore3DHlsl = @"cbuffer SceneCB : register(b0)
{
    float4 Params0; // x: timeSec, y: width, z: height, w: aspect
    float4 Params1; // x: camOrbit, y: lightIntensity, z: coreSpin, w: ringSpin
};

struct VSOut
{
    float4 pos : SV_POSITION;
    float2 uv  : TEXCOORD0;
};

VSOut VSCelestial(uint vid : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((vid << 1) & 2u, vid & 2u);
    o.pos = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.5, 1.0);
    o.uv = uv;
    return o;
}

float2x2 Rot2(float a)
{
    float s = sin(a), c = cos(a);
    return float2x2(c, -s, s, c);
}

float Smin(float a, float b, float k)
{
    float h = saturate(0.5 + 0.5 * (b - a) / max(k, 0.0001));
    return lerp(b, a, h) - k * h * (1.0 - h);
}

float SdTorus(float3 p, float2 t)
{
    float2 q = float2(length(p.xz) - t.x, p.y);
    return length(q) - t.y;
}

float SdCapsuleY(float3 p, float h, float r)
{
    p.y -= clamp(p.y, -h, h);
    return length(p) - r;
}

float3 GetNearestPillarLocal(float3 p, float t)
{
    float3 ps = p - float3(0.0, 0.22, 0.0);
    ps.xz = mul(Rot2(-t * 0.22), ps.xz);
    float ang = atan2(ps.z, ps.x);
    float sector = 6.2831853 / 6.0;
    float aMod = fmod(ang + 3.14159265 + sector * 0.5, sector) - sector * 0.5;
    float rad = length(ps.xz);
    return float3(rad * cos(aMod) - 2.65, ps.y - 0.10 * sin(t * 1.4 + rad), rad * sin(aMod));
}

float2 MapScene(float3 p, float t)
{
    float3 coreCenter = float3(0.0, 0.42 + 0.06 * sin(t * 1.2), 0.0);
    float3 pc = p - coreCenter;
    pc.xz = mul(Rot2(t * 0.55), pc.xz);
    pc.xy = mul(Rot2(t * 0.36), pc.xy);

    float r = length(pc);
    float3 nDir = pc / max(r, 0.0001);
    float harmonicWave = 0.028 * sin(3.0 * nDir.x + t * 1.3) * cos(3.0 * nDir.y - t * 1.1)
                       + 0.020 * sin(4.0 * nDir.z - t * 0.9) * cos(2.0 * nDir.x + t * 0.8);
    float dOuterSphere = r - 0.65 + harmonicWave;

    float3 pc2 = p - coreCenter;
    pc2.yz = mul(Rot2(-t * 0.45), pc2.yz);
    float dInnerLobe = length(pc2 * float3(1.05, 0.89, 1.05)) - 0.62;
    float dCore = Smin(dOuterSphere, dInnerLobe, 0.26);
    float2 res = float2(dCore, 1.0);

    float3 ringCenter = float3(0.0, 0.42, 0.0);

    float3 pr1 = p - ringCenter;
    pr1.xz = mul(Rot2(t * 0.55), pr1.xz);
    pr1.xy = mul(Rot2(0.62 * sin(t * 0.52)), pr1.xy);
    pr1.yz = mul(Rot2(0.38 * cos(t * 0.38)), pr1.yz);
    float dRing1 = SdTorus(pr1, float2(1.16, 0.064));

    float3 pr2 = p - ringCenter;
    pr2.xz = mul(Rot2(-t * 0.46 + 1.0), pr2.xz);
    pr2.yz = mul(Rot2(0.52 * sin(t * 0.44 + 1.0)), pr2.yz);
    pr2.xy = mul(Rot2(0.32 * cos(t * 0.30)), pr2.xy);
    float dRing2 = SdTorus(pr2, float2(1.50, 0.058));

    float3 pr3 = p - ringCenter;
    pr3.xz = mul(Rot2(t * 0.32), pr3.xz);
    pr3.yz = mul(Rot2(0.40 * sin(t * 0.56)), pr3.yz);
    pr3.xy = mul(Rot2(0.25 * cos(t * 0.36)), pr3.xy);
    float dRing3 = SdTorus(pr3, float2(1.84, 0.052));

    float dRings = min(dRing1, min(dRing2, dRing3));
    if (dRings < res.x) res = float2(dRings, 2.0);

    float3 qSat = GetNearestPillarLocal(p, t);
    float dPillar = SdCapsuleY(qSat, 0.55, 0.125);
    if (dPillar < res.x) res = float2(dPillar, 3.0);

    float rFloor = length(p.xz);
    float floorRipple = 0.014 * sin(rFloor * 4.5 - t * 2.0) * exp(-rFloor * 0.22);
    float dFloor = p.y + 0.98 - floorRipple;
    if (dFloor < res.x) res = float2(dFloor, 4.0);

    return res;
}

float3 CalcNormal(float3 p, float t)
{
    const float2 e = float2(0.0012, -0.0012);
    return normalize(
        e.xyy * MapScene(p + e.xyy, t).x +
        e.yyx * MapScene(p + e.yyx, t).x +
        e.yxy * MapScene(p + e.yxy, t).x +
        e.xxx * MapScene(p + e.xxx, t).x);
}

float CalcSoftShadow(float3 ro, float3 rd, float t)
{
    float res = 1.0;
    float dist = 0.04;
    [loop]
    for (int i = 0; i < 28; i++)
    {
        float h = MapScene(ro + rd * dist, t).x;
        res = min(res, 9.0 * h / max(dist, 0.001));
        dist += clamp(h, 0.02, 0.20);
        if (res < 0.005 || dist > 6.8) break;
    }
    return saturate(res);
}

float CalcAO(float3 pos, float3 nor, float t)
{
    float occ = 0.0;
    float sca = 1.0;
    [unroll]
    for (int i = 0; i < 5; i++)
    {
        float h = 0.02 + 0.11 * float(i) / 4.0;
        float d = MapScene(pos + h * nor, t).x;
        occ += (h - d) * sca;
        sca *= 0.72;
    }
    return saturate(1.0 - 2.1 * occ);
}

float3 EvalPbrPointLight(
    float3 pos,
    float3 N,
    float3 V,
    float3 albedo,
    float metallic,
    float roughness,
    float specScale,
    float3 lightPos,
    float3 lightColor)
{
    float3 Lvec = lightPos - pos;
    float dist2 = max(dot(Lvec, Lvec), 0.42);
    float3 L = Lvec * rsqrt(dist2);
    float3 H = normalize(V + L);

    float NdotL = max(dot(N, L), 0.0);
    float NdotV = max(dot(N, V), 0.001);
    float NdotH = max(dot(N, H), 0.0);
    float HdotV = max(dot(H, V), 0.0);

    float3 F0 = lerp(float3(0.04, 0.04, 0.04), albedo, metallic);
    float a = roughness * roughness;
    float a2 = max(a * a, 0.0003);
    float denom = NdotH * NdotH * (a2 - 1.0) + 1.0;
    float D = a2 / (3.14159265 * denom * denom);

    float k = (roughness + 1.0) * (roughness + 1.0) * 0.125;
    float Gv = NdotV / (NdotV * (1.0 - k) + k);
    float Gl = NdotL / (NdotL * (1.0 - k) + k);
    float G = Gv * Gl;

    float3 F = F0 + (1.0 - F0) * pow(1.0 - HdotV, 5.0);
    float3 spec = ((D * G * F) / max(4.0 * NdotV * NdotL, 0.001)) * specScale;
    float3 kD = (1.0 - F) * (1.0 - metallic);
    float atten = 5.0 / (1.0 + 0.36 * dist2);

    return (kD * albedo / 3.14159265 + spec) * lightColor * atten * NdotL;
}

float3 SkyAtmosphere(float3 rd, float t)
{
    float y = rd.y;
    float3 zenithDeep   = float3(0.003, 0.008, 0.026);
    float3 midSky       = float3(0.014, 0.048, 0.118);
    float3 horizonGlow  = float3(0.075, 0.205, 0.340);
    float3 groundNadir  = float3(0.006, 0.016, 0.036);

    float upFactor = saturate(y);
    float3 upperSky = lerp(horizonGlow, midSky, smoothstep(0.0, 0.14, upFactor));
    upperSky = lerp(upperSky, zenithDeep, smoothstep(0.10, 0.34, upFactor));

    float downFactor = saturate(-y);
    float3 sky = (y >= 0.0) ? upperSky : lerp(horizonGlow, groundNadir, smoothstep(0.0, 0.32, downFactor));

    float horizonBand = exp(-abs(y + 0.015) * 11.5);
    sky += float3(0.060, 0.155, 0.255) * horizonBand * 0.68;

    float neb1 = sin(rd.x * 3.2 + sin(rd.z * 2.6 + t * 0.16)) * 0.5 + 0.5;
    float neb2 = cos(rd.z * 3.8 - sin(rd.y * 2.9 - t * 0.12)) * 0.5 + 0.5;
    float auroraMask = smoothstep(-0.02, 0.24, y) * smoothstep(0.45, 0.12, y);
    float3 auroraCol = lerp(float3(0.04, 0.34, 0.48), float3(0.24, 0.16, 0.42), neb2);
    sky += auroraCol * pow(neb1 * neb2, 2.4) * auroraMask * 0.22;

    if (y > 0.01)
    {
        float3 sDir = normalize(rd);
        float2 starUv = float2(atan2(sDir.z, sDir.x) * 9.5492966, sDir.y * 28.0);
        float2 cellId = floor(starUv);
        float2 cellUv = frac(starUv) - 0.5;
        float h1 = frac(sin(dot(cellId, float2(127.1, 311.7))) * 43758.5453);
        float h2 = frac(sin(dot(cellId, float2(269.5, 183.3))) * 43758.5453);
        if (h1 > 0.915)
        {
            float2 starOffset = (float2(h1, h2) - 0.5) * 0.55;
            float dStar2 = dot(cellUv - starOffset, cellUv - starOffset);
            float starPoint = exp(-dStar2 * 95.0);
            float twinkle = 0.70 + 0.30 * sin(t * (0.6 + h2 * 1.2) + h1 * 18.0);
            float skyElevMask = smoothstep(0.02, 0.16, y);
            float3 starCol = lerp(float3(0.55, 0.85, 1.00), float3(1.00, 0.90, 0.72), h2);
            sky += starCol * starPoint * twinkle * skyElevMask * 0.26;
        }
    }

    return sky;
}

float3 EvalFloatingDust(float3 ro, float3 rd, float maxDist, float3 coreCenter, float t)
{
    float3 dustAcc = float3(0.0, 0.0, 0.0);
    [unroll]
    for (uint i = 0u; i < 14u; i++)
    {
        float fi = float(i);
        float orbitSpeed = 0.11 + 0.012 * (fi * 0.4);
        float angle = fi * 0.44879895 + t * orbitSpeed * ((i & 1u) == 0u ? 1.0 : -1.0);
        float radius = 0.84 + 0.66 * (0.5 + 0.5 * sin(fi * 2.3 + t * 0.09));
        float height = coreCenter.y + 0.48 * sin(fi * 1.7 + t * 0.14) + 0.12 * cos(fi * 2.9 - t * 0.11);

        float3 pPos = float3(cos(angle) * radius, height, sin(angle) * radius);
        float3 toP = pPos - ro;
        float proj = dot(toP, rd);
        if (proj > 0.3 && proj < maxDist + 0.15)
        {
            float3 closest = ro + rd * proj - pPos;
            float d2 = dot(closest, closest);
            float coreDot = exp(-d2 * 440.0) * 1.80;
            float softHalo = exp(-d2 * 56.0) * 0.44;
            float twinkle = 0.72 + 0.28 * sin(t * 0.75 + fi * 1.8);
            float3 pCol = ((i % 3u) == 0u)
                ? float3(0.38, 0.96, 1.00)
                : float3(1.00, 0.84, 0.42);
            dustAcc += pCol * (coreDot + softHalo) * twinkle;
        }
    }
    return dustAcc * 0.88;
}

float4 PSCelestial(VSOut i) : SV_TARGET
{
    float t = Params0.x;
    float aspect = max(Params0.w, 1.0);
    float2 p = (i.uv * 2.0 - 1.0);
    p.x *= aspect;
    p.y = -p.y;

    float camAng = t * 0.18;
    float camElev = 0.92 + 0.14 * sin(t * 0.23);
    float camDist = 5.22;
    float3 ro = float3(sin(camAng) * camDist, camElev, -cos(camAng) * camDist);
    float3 target = float3(0.0, 0.02, 0.0);

    float3 fw = normalize(target - ro);
    float3 rt = normalize(cross(float3(0.0, 1.0, 0.0), fw));
    float3 up = cross(fw, rt);
    float3 rd = normalize(p.x * rt + p.y * up + 1.65 * fw);

    float totalDist = 0.0;
    float matId = 0.0;
    float coreGlowAcc = 0.0;
    float pillarGlowAcc = 0.0;
    float ringEdgeGlowAcc = 0.0;
    float3 coreCenter = float3(0.0, 0.42 + 0.06 * sin(t * 1.2), 0.0);

    [loop]
    for (int step = 0; step < 84; step++)
    {
        float3 pos = ro + rd * totalDist;
        float2 h = MapScene(pos, t);

        float distCore = length(pos - coreCenter);
        coreGlowAcc += 0.0085 / (0.22 + distCore * distCore * 3.2);
        if (h.y == 3.0)
            pillarGlowAcc += 0.0026 / (0.20 + max(h.x, 0.0) * 18.0);
        else if (h.y == 2.0)
            ringEdgeGlowAcc += 0.0026 / (0.15 + max(h.x, 0.0) * 20.0);

        if (h.x < 0.0014)
        {
            matId = h.y;
            break;
        }
        totalDist += h.x * 0.82;
        if (totalDist > 16.5) break;
    }

    float3 skyBg = SkyAtmosphere(rd, t);
    float3 col = skyBg;

    if (matId > 0.5 && totalDist <= 16.5)
    {
        float3 pos = ro + rd * totalDist;
        float3 N = CalcNormal(pos, t);
        float3 V = -rd;
        float NdotV = saturate(dot(N, V));
        float ao = CalcAO(pos, N, t);

        float3 mainLightDir = normalize(float3(0.42, 0.82, -0.36));
        float shadow = CalcSoftShadow(pos + N * 0.006, mainLightDir, t);

        float3 albedo = float3(0.18, 0.22, 0.28);
        float metallic = 0.5;
        float roughness = 0.25;
        float specScale = 1.0;
        float pointLightScale = 1.0;
        float3 emissive = float3(0.0, 0.0, 0.0);
        float3 subsurface = float3(0.0, 0.0, 0.0);
        float3 rimLight = float3(0.0, 0.0, 0.0);

        float thickness = saturate(MapScene(pos - N * 0.18, t).x * 4.5 + 0.5);
        float transLight = pow(saturate(dot(rd, -mainLightDir) * 0.5 + 0.5), 2.0) * thickness;

        if (matId < 1.5)
        {
            float slowBreath = 0.5 + 0.5 * sin(t * 0.48);
            albedo = lerp(float3(0.02, 0.46, 0.66), float3(0.06, 0.68, 0.86), slowBreath * 0.5);
            metallic = 0.20;
            roughness = 0.07;
            specScale = 0.80;

            float3 oc = pos - coreCenter;
            float rayCoreClosest = length(cross(oc, rd));
            float innerHeartCore = exp(-rayCoreClosest * rayCoreClosest * 13.5);
            float innerAuraShell = smoothstep(0.54, 0.08, rayCoreClosest);
            float innerWave = 0.72 + 0.28 * sin(t * 0.48 - rayCoreClosest * 2.5);

            float3 innerCoreLight =
                float3(0.86, 1.00, 1.00) * innerHeartCore * (0.98 + 0.36 * slowBreath) +
                float3(0.06, 0.90, 1.00) * innerAuraShell * innerWave * 0.84;

            subsurface = float3(0.05, 0.74, 0.92) * (0.22 + 0.38 * transLight) + innerCoreLight;

            float rim = pow(1.0 - NdotV, 2.25);
            rimLight = float3(0.36, 0.98, 1.00) * rim * 1.35;
            emissive = albedo * 0.24 + subsurface * 0.74;
        }
        else if (matId < 2.5)
        {
            float3 splitAxis = normalize(rt * 0.85 + up * 0.35 + mainLightDir * 0.25);
            float3 reflRay = reflect(-V, N);
            float normalSplit = dot(N, splitAxis);
            float reflSplit = dot(reflRay, splitAxis);
            float combinedSplit = normalSplit * 0.65 + reflSplit * 0.35;

            float warmZone = smoothstep(-0.05, 0.50, combinedSplit);
            float coolZone = smoothstep(-0.05, 0.50, -combinedSplit);

            albedo = lerp(float3(0.28, 0.68, 0.92), float3(0.98, 0.74, 0.22), warmZone);
            metallic = 0.94;
            roughness = 0.095;
            specScale = 0.72;
            pointLightScale = 0.18;

            float3 toCore = coreCenter - pos;
            float distToCore = length(toCore);
            float3 dirToCore = toCore / max(distToCore, 0.001);
            float coreFacing = saturate(dot(N, dirToCore));
            float coreShadowOnRing = smoothstep(0.55, 1.45, distToCore);
            shadow *= lerp(0.70, 1.0, coreShadowOnRing);

            float warmHighlight = pow(saturate(dot(reflRay, splitAxis)), 4.2);
            float coolHighlight = pow(saturate(dot(reflRay, -splitAxis)), 3.6);

            float3 warmGoldSide = float3(1.08, 0.78, 0.20) * (0.46 * warmZone + 0.70 * warmHighlight);
            float3 coolBlueSide = float3(0.08, 0.78, 1.06) * (0.48 * coolZone + 0.65 * coolHighlight)
                                + float3(0.08, 0.85, 1.00) * coreFacing * coolZone * 0.36;

            float rimGold = pow(1.0 - NdotV, 2.5);
            float3 splitRim = lerp(float3(0.14, 0.82, 1.00), float3(1.00, 0.84, 0.32), warmZone) * rimGold * 0.65;
            rimLight = warmGoldSide + coolBlueSide + splitRim;
        }
        else if (matId < 3.5)
        {
            float3 qSat = GetNearestPillarLocal(pos, t);
            float radialFromAxis = length(qSat.xz);

            float3 refractDir = normalize(rd - N * 0.24);
            float3 frostedBg = SkyAtmosphere(refractDir, t);
            float innerCrystalVein = exp(-radialFromAxis * radialFromAxis * 220.0) * (0.65 + 0.35 * sin(qSat.y * 6.0 - t * 1.2));
            float3 glassDepthCol = lerp(frostedBg * float3(0.55, 0.72, 0.95), float3(0.28, 0.46, 0.68), 0.45 + 0.35 * innerCrystalVein);

            albedo = float3(0.16, 0.25, 0.38);
            metallic = 0.15;
            roughness = 0.16;
            specScale = 0.65;
            pointLightScale = 0.45;

            subsurface = glassDepthCol * (0.42 + 0.38 * transLight) + float3(0.22, 0.38, 0.58) * innerCrystalVein * 0.35;

            float lowerBodyMask = smoothstep(0.38, -0.36, pos.y);
            float bounceWave = 0.68 + 0.32 * sin(length(pos.xz) * 5.5 - t * 1.8);
            float facingFloorOrCam = saturate(-N.y * 0.5 + 0.65) * (0.55 + 0.45 * NdotV);
            float3 groundBounce = lerp(float3(0.16, 0.74, 0.92), float3(0.88, 0.70, 0.34), 0.25)
                                * lowerBodyMask * facingFloorOrCam * bounceWave * 0.78;

            float footCollar = smoothstep(-0.36, -0.54, qSat.y);
            float3 footCollarGlow = float3(0.28, 0.82, 0.98) * footCollar * 0.75;

            float rimPillar = pow(1.0 - NdotV, 2.4);
            float3 frostedRim = lerp(float3(0.34, 0.52, 0.74), float3(0.52, 0.70, 0.88), saturate(pos.y * 0.6 + 0.4)) * rimPillar * 0.75;

            rimLight = frostedRim + groundBounce + footCollarGlow;
            emissive = glassDepthCol * 0.38 + groundBounce * 0.40 + footCollarGlow * 0.55;
        }
        else
        {
            float rLen = length(pos.xz);
            float rGrid = abs(frac(rLen * 1.5) - 0.5);
            float aGrid = abs(frac(atan2(pos.z, pos.x) * 3.8197186) - 0.5);
            float concentricLine = smoothstep(0.038, 0.006, rGrid);
            float radialLine = smoothstep(0.028, 0.004, aGrid) * smoothstep(0.35, 1.05, rLen);
            float gridMask = max(concentricLine, radialLine * 0.78) * exp(-rLen * 0.12);

            float3 qFoot = GetNearestPillarLocal(pos, t);
            float distFoot = length(qFoot.xz);
            float ringInner = smoothstep(0.030, 0.004, abs(distFoot - 0.19));
            float ringOuter = smoothstep(0.024, 0.003, abs(distFoot - 0.32)) * 0.75;
            float padGlow   = exp(-distFoot * distFoot * 24.0) * 0.48;
            float pillarFootRingMask = saturate(ringInner + ringOuter + padGlow);

            albedo = lerp(float3(0.035, 0.052, 0.082), float3(0.16, 0.54, 0.72), saturate(gridMask * 0.88 + pillarFootRingMask * 0.65));
            metallic = lerp(0.28, 0.62, gridMask);
            roughness = lerp(0.20, 0.38, 1.0 - gridMask * 0.65);
            specScale = 0.22;
            emissive = float3(0.05, 0.26, 0.38) * gridMask * 0.48
                     + float3(0.24, 0.82, 0.98) * pillarFootRingMask * 0.85;

            float topShadow = CalcSoftShadow(pos + N * 0.006, normalize(float3(0.12, 0.96, -0.10)), t);
            shadow = min(shadow, lerp(0.35, 1.0, topShadow));
        }

        float3 topWarmLight = EvalPbrPointLight(
            pos, N, V, albedo, metallic, roughness, specScale,
            float3(2.2, 4.2, -2.0), float3(1.0, 0.78, 0.52) * 1.02);
        float3 bottomCoolLight = EvalPbrPointLight(
            pos, N, V, albedo, metallic, roughness, specScale,
            float3(-2.0, -2.4, 1.8), float3(0.18, 0.60, 0.95) * 0.65);

        float3 directLight = (topWarmLight * shadow + bottomCoolLight * ao) * pointLightScale;
        [loop]
        for (uint li = 0u; li < 16u; li++)
        {
            float fl = float(li);
            float lAng = t * 0.45 + fl * 0.3926991;
            float lHeight = 0.65 + 0.55 * sin(lAng * 1.5);
            float3 lPos = float3(cos(lAng) * 2.7, lHeight, sin(lAng) * 2.7);
            float warmFactor = saturate(lHeight * 0.75 + 0.35);
            float3 lCol = lerp(
                float3(0.16, 0.68, 0.95),
                float3(0.95, 0.66, 0.28),
                warmFactor);
            directLight += EvalPbrPointLight(pos, N, V, albedo, metallic, roughness, specScale, lPos, lCol * 0.42 * pointLightScale) * (0.45 + 0.55 * shadow);
        }

        float3 reflDir = reflect(-V, N);
        float3 reflCol = SkyAtmosphere(reflDir, t);
        if (roughness < 0.28)
        {
            float rDist = 0.04;
            [loop]
            for (int rs = 0; rs < 20; rs++)
            {
                float2 rh = MapScene(pos + N * 0.01 + reflDir * rDist, t);
                if (rh.x < 0.004)
                {
                    reflCol = (rh.y < 1.5)
                        ? float3(0.12, 0.86, 0.98)
                        : (rh.y < 2.5 ? float3(0.82, 0.62, 0.24) : float3(0.22, 0.34, 0.52));
                    break;
                }
                rDist += rh.x;
                if (rDist > 5.2) break;
            }
        }

        float fresnel = pow(1.0 - NdotV, 4.2);
        float reflStrength;
        if (matId > 1.5 && matId < 2.5)
        {
            float3 splitAxis = normalize(rt * 0.85 + up * 0.35 + mainLightDir * 0.25);
            float side = smoothstep(-0.20, 0.20, dot(N, splitAxis));
            float3 ringTintEnv = lerp(float3(0.10, 0.74, 1.00), float3(1.02, 0.76, 0.24), side);
            reflCol = lerp(reflCol, ringTintEnv, 0.72);
            reflStrength = lerp(0.42, 0.82, fresnel);
        }
        else if (matId > 3.5)
        {
            reflStrength = lerp(0.04, 0.22, fresnel);
        }
        else
        {
            reflStrength = lerp(0.12, 0.50, fresnel * (1.0 - roughness));
        }
        float3 envReflect = reflCol * reflStrength;

        float hemiFactor = saturate(N.y * 0.5 + 0.5);
        float3 hemiAmbient = lerp(float3(0.05, 0.13, 0.24), float3(0.18, 0.16, 0.14), hemiFactor);
        if (matId > 1.5 && matId < 2.5)
        {
            hemiAmbient *= 0.30;
        }
        float3 ambient = albedo * hemiAmbient * ao;

        col = ambient + directLight * ao + envReflect * ao + emissive + rimLight * ao;

        float distFog = smoothstep(3.8, 15.2, totalDist) * 0.68 + (1.0 - exp(-0.014 * totalDist * totalDist)) * 0.32;
        col = lerp(col, skyBg, saturate(distFog * 0.85));
    }

    float maxParticleDist = (matId > 0.5) ? totalDist : 13.5;
    col += EvalFloatingDust(ro, rd, maxParticleDist, coreCenter, t);

    float3 bloom = float3(0.08, 0.72, 0.90) * (coreGlowAcc / (1.0 + coreGlowAcc * 0.85)) * 0.40
                 + float3(0.16, 0.28, 0.44) * (pillarGlowAcc / (1.0 + pillarGlowAcc * 1.15)) * 0.15
                 + float3(0.92, 0.70, 0.30) * (ringEdgeGlowAcc / (1.0 + ringEdgeGlowAcc * 1.10)) * 0.24;
    col += bloom;

    col = col / (1.0 + max(col - 1.08, 0.0) * 0.42);

    float3 a = col * (col + 0.0245786) - 0.000090537;
    float3 b = col * (0.983729 * col + 0.4329510) + 0.238081;
    col = saturate(a / max(b, 0.0001));
    col = pow(col, 1.0 / 2.2);

    float2 centeredUv = i.uv * 2.0 - 1.0;
    float cornerDist2 = dot(centeredUv * float2(0.88, 1.0), centeredUv * float2(0.88, 1.0));
    float vigCorner = smoothstep(0.32, 1.65, cornerDist2);
    col *= lerp(1.0, 0.58, vigCorner);

    return float4(col, 1.0);
}";
        #endregion

        /// <summary>
        /// Returns the bytecode for one entry point, compiling it only when its key is not yet
        /// cached. The profile defaults to cs_5_0, so vertex or pixel entry points such as
        /// VSCelestial and PSCelestial need a matching profile such as vs_5_0 or ps_5_0 passed in.
        /// A compile failure surfaces to the caller as the InvalidOperationException thrown by
        /// CompileHlsl.
        /// </summary>
        public static byte[] GetOrCompile(string shaderName, string hlslFallback, string entryPoint, string profile = "cs_5_0")
        {
            // The key leaves out the source text. After the first successful compile, a changed
            // disk file or a different fallback string under the same name, entry and profile has
            // no effect for the rest of the process.
            string key = $"{shaderName}:{entryPoint}:{profile}";
            // When threads race on a new key, ConcurrentDictionary may run this factory more than
            // once, and so call D3DCompile more than once. Only one result is stored, and that
            // result is returned to all of them.
            return BytecodeCache.GetOrAdd(key, _ =>
            {
                // The embedded text is the default and stays in use whenever the disk lookup below
                // finds nothing or fails.
                string source = hlslFallback;
                // The empty catch swallows any exception from building the path or reading the
                // file, such as invalid path characters or an access error, and leaves the
                // fallback source in place.
                try
                {
                    // shaderName is used directly as a relative file name under the application
                    // base directory's Shaders folder. It doubles as the source name given to the
                    // compiler.
                    string diskPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shaders", shaderName);
                    // A file that exists replaces the fallback completely; the two texts are not
                    // merged.
                    if (File.Exists(diskPath))
                        source = File.ReadAllText(diskPath);
                }
                catch { }

                // shaderName becomes the source name that the compiler uses in its messages, so
                // errors point at the same name that was looked up on disk.
                return CompileHlsl(source, shaderName, entryPoint, profile);
            });
        }

        /// <summary>
        /// Calls D3DCompile and returns a managed copy of the compiled code. On failure it throws
        /// with the compiler's error text, releasing every blob it reads before it throws or
        /// returns.
        /// </summary>
        private static byte[] CompileHlsl(string src, string name, string entry, string profile)
        {
            // The size argument is the string's character count. The flags argument sets bits 13
            // and 15, and the second flags argument is 0.
            int hr = D3DCompile(src, (nuint)src.Length, name, IntPtr.Zero, IntPtr.Zero, entry, profile,
                (uint)(1 << 13) | (1 << 15), 0, out nint code, out nint errors);

            // Any non-zero HRESULT is treated as failure, and the code blob is not read.
            if (hr != 0)
            {
                // Stays empty when the compiler produced no error blob, so the exception then
                // carries only the name, entry point and HRESULT.
                string msg = "";
                if (errors != IntPtr.Zero)
                {
                    // Slot 3 gives the error blob's data pointer, which is read as an ANSI string
                    // up to the first zero byte. The blob is released right after, since the
                    // managed string no longer depends on it.
                    msg = Marshal.PtrToStringAnsi(Fn<BlobPtrFn>(errors, 3).Invoke(errors)) ?? "";
                    Release(errors);
                }
                // The message embeds the source name, the entry point, the HRESULT as eight hex
                // digits and the compiler text. For example, 0x80004005 would appear as
                // 0x80004005.
                throw new InvalidOperationException($"Lỗi biên dịch shader {name}::{entry} (0x{hr:X8}): {msg}");
            }

            // Even on success the compiler can return an error blob, for instance one holding
            // warnings. It is released here unread so it does not leak.
            if (errors != IntPtr.Zero) Release(errors);

            // The finally block releases the code blob even if reading its pointer or size, or
            // copying from it, throws.
            try
            {
                // Slot 3 returns the data pointer. It is only valid while the blob is alive, which
                // is why the copy happens before the Release in the finally block.
                nint ptr = Fn<BlobPtrFn>(code, 3).Invoke(code);
                // Slot 4 returns the byte count as a native unsigned integer, which is narrowed
                // through uint to int to size the managed array and the copy.
                int size = (int)(uint)Fn<BlobSizeFn>(code, 4).Invoke(code);
                // The bytes are copied into a managed array so the returned bytecode outlives the
                // native blob released below.
                byte[] bytecode = new byte[size];
                Marshal.Copy(ptr, bytecode, 0, size);
                return bytecode;
            }
            finally
            {
                // Drops this code's reference to the blob; afterwards ptr must not be used.
                Release(code);
            }
        }

        /// <summary>
        /// Reads the vtable pointer stored in the object's first pointer-sized field, then reads
        /// the function pointer at slot index and wraps it as delegate T. For example, index 3 in a
        /// 64-bit process reads at byte offset 24 of the vtable. T must match that slot's
        /// signature, because no check is made here.
        /// </summary>
        private static T Fn<T>(nint obj, int index) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), index * IntPtr.Size));
        /// <summary>
        /// Calls IUnknown Release through vtable slot 2 and does nothing for a zero pointer, so
        /// callers may pass an optional blob without checking it first.
        /// </summary>
        private static void Release(nint p) { if (p != IntPtr.Zero) Fn<ReleaseFn>(p, 2).Invoke(p); }
    }
}
