/*
 * Holds the GLSL 3.30 source for an instanced object pass, a full-screen background pass and a
 * final post pass, as string constants. ObjVS feeds ObjFS through matching out/in names, so a
 * varying renamed in one must be renamed in the other. BgVS draws the triangle that BgFS paints.
 * Object and background stages write linear colour that can go well above 1. PostFS then samples
 * the mipmapped hdr texture, adds bloom, and encodes the result either to a gamma-curved SDR value
 * or to PQ.
 */
namespace SpangledSaver
{
    // Every GLSL stage in one place.
    // Per-instance data, five vec4s:
    //   i0..i3 model matrix columns   i4 = (hue, wind, age, tint)
    internal static class Shaders
    {
    /// <summary>
    /// Vertex stage for instanced meshes; in_mat is an integer id stored as a float, so each test
    /// uses a ±0.5 window. The kind uniform picks a deformation scaled by age A = i4.z: kinds 0 and
    /// 5 push along in_aux (kind 0 spares ids 10 and 11), kind 4 turns xy by 0.2·A radians about
    /// in_aux.xy, kind 1 waves id 14 so u = 0 stays put and dw is w's exact u-derivative, and kind
    /// 3 grows and sinks. For example, age 1 gives scale ≈ 0.95 and a drop of 0.09. v_obj keeps the
    /// undeformed position so fragment patterns stay fixed on the surface.
    /// </summary>
    public const string ObjVS = @"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z, ph = i4.x*40.0;
    if ((kind == 0 && (in_mat < 9.5 || in_mat > 11.5)) || kind == 5) p += in_aux*A;
    if (kind == 4) {
        float a = 0.20*A, c = cos(a), s = sin(a);
        vec2 d = p.xy - in_aux.xy;
        p.xy = in_aux.xy + vec2(c*d.x - s*d.y, s*d.x + c*d.y);
        n.xy = vec2(c*n.x - s*n.y, s*n.x + c*n.y);
    }
    if (kind == 1 && in_mat > 13.5 && in_mat < 14.5) {
        float u = in_aux.x, v = in_aux.y;
        float a1 = u*7.0 - T*3.2 + ph + v*0.8, a2 = u*13.0 - T*5.1 + ph*1.7 - v*1.3;
        float w = u*(0.11*sin(a1) + 0.035*sin(a2));
        float dw = 0.11*sin(a1) + u*0.77*cos(a1) + 0.035*sin(a2) + u*0.455*cos(a2);
        p.z += w; p.x -= 0.03*u*w;
        float sz = n.z >= 0.0 ? 1.0 : -1.0;
        n = normalize(vec3(-dw/1.9, 0.0, 1.0))*sz;
    }
    if (kind == 3) {
        float age = A*6.6;
        float e = 1.0 - exp(-age*3.0);
        p = p*(0.03 + 0.97*e);
        p.y -= 0.09*age*age;
    }
    if ((in_mat > 18.5 && in_mat < 19.5) || (in_mat > 33.5 && in_mat < 34.5)) {
        float w = in_aux.x;
        p.x += w*w*0.06*sin(T*6.0 + in_pos.y*8.0 + in_pos.z*5.0 + ph);
        p.z += w*w*0.04*sin(T*5.3 + in_pos.y*7.0 + ph);
        p.y += w*0.06*sin(T*8.0 + in_pos.x*11.0 + ph);
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";
    /// <summary>
    /// Fragment stage that chooses a look from the flat material id in ascending ±0.5 bands; ids
    /// above 34.5 fall to silver. shade sums four directional Cook-Torrance lights (GGX, Schlick
    /// Fresnel, k = a/2 geometry, scaled by PI), with the c0 light boosted by v_w, plus a
    /// Fresnel-weighted env reflection and a c2-to-c0 ambient. The flag canton draws a star only in
    /// cells with even c + r on an 11 by 9 grid, giving 30 + 20 = 50, and each pixel tests its 2×2
    /// nearest cells. Then v_t = 2·code + amount tints every id but 20 (v_t 2.8 gives red at weight
    /// 0.6), and depth beyond camD + 0.8 dims toward 0.35.
    /// </summary>
    public const string ObjFS = @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
const vec3 RED = vec3(0.72, 0.02, 0.06), BLU = vec3(0.03, 0.08, 0.42), WHT = vec3(0.92, 0.92, 0.94), GLD = vec3(1.0, 0.70, 0.20);
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.15, c0*0.8, smoothstep(0.2, 1.0, y)) + c1*0.6*pow(max(R.z, 0.0), 3.0);
    e += vec3(12.0, 11.0, 10.5)*pow(max(dot(R, KEY), 0.0), 300.0);
    e += vec3(8.0, 0.6, 0.6)*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 160.0);   // red and blue studio strips
    e += vec3(0.8, 1.8, 9.0)*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 160.0);
    e += c1*3.0*smoothstep(0.985, 1.0, abs(sin(atan(R.y, R.x)*3.0 + T*0.4)))*smoothstep(0.0, 0.3, R.z);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, vec3(1.6, 1.5, 1.4), alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(0.95, 0.95, 1.0)*0.9, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.0*(1.0 + 1.2*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.4, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2, c0, N.y*0.5 + 0.5)*0.16;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
// a hot specular glint off the key lights that reaches the 2000-nit peak; tint keeps it coloured
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
// five-point star distance (negative inside), point up
float star5(vec2 p, float r, float rf){
    const vec2 k1 = vec2(0.809016994375, -0.587785252292);
    const vec2 k2 = vec2(-0.809016994375, -0.587785252292);
    p.x = abs(p.x);
    p -= 2.0*max(dot(k1, p), 0.0)*k1;
    p -= 2.0*max(dot(k2, p), 0.0)*k2;
    p.x = abs(p.x);
    p.y -= r;
    vec2 ba = rf*vec2(-k1.y, k1.x) - vec2(0.0, 1.0);
    float h = clamp(dot(p, ba)/dot(ba, ba), 0.0, r);
    return length(p - ba*h)*sign(p.y*ba.x - p.x*ba.y);
}
vec3 pick4(float h, vec3 a, vec3 b, vec3 c, vec3 d){ return h < 0.25 ? a : h < 0.5 ? b : h < 0.75 ? c : d; }
// white embroidered star on a coloured field: returns the mix weight, and twinkles a glint on it
vec3 starField(vec3 N, vec3 V, vec3 field, float sd, float rough, float salt, float rim, float pulse){
    float st = smoothstep(0.004, -0.002, sd);
    vec3 col = shade(N, V, mix(field, WHT, st), rough, 0.0) + field*vec3(1.2, 1.5, 3.0)*rim*0.5*pulse;
    float tw = pow(0.5 + 0.5*sin(T*2.3 + salt*37.0), 12.0);
    col += st*(vec3(10.0, 10.0, 11.0)*tw*0.9 + glint(N, V, 50.0, salt, vec3(1.0))*0.4);
    return col;
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 col;
    if (m < 0.5) {                                   // Uncle Sam's navy tailcoat with a blue sheen
        col = shade(N, V, vec3(0.02, 0.05, 0.36), 0.42, 0.0) + vec3(0.25, 0.5, 2.6)*rim*0.6*pulse;
        col += glint(N, V, 60.0, v_hue, vec3(0.5, 0.6, 1.0))*0.12;
    } else if (m < 1.5) {                            // white cloth and gloves
        col = shade(N, V, WHT, 0.5, 0.0) + vec3(0.9, 0.95, 1.1)*rim*0.3 + glitter(v_obj, 110.0, 0.02, vec3(0.9, 0.95, 1.0))*0.3;
    } else if (m < 2.5) {
        col = shade(N, V, vec3(0.90, 0.64, 0.50), 0.5, 0.0) + vec3(0.9, 0.45, 0.35)*rim*0.35;
    } else if (m < 3.5) {                            // glossy black
        col = shade(N, V, vec3(0.015), 0.2, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.25;
    } else if (m < 4.5) {                            // polished gold
        col = shade(N, V, GLD, 0.16, 1.0) + glint(N, V, 90.0, v_hue, vec3(1.0, 0.72, 0.25))*0.8*(0.6 + 0.8*v_w);
    } else if (m < 5.5) {
        col = shade(N, V, vec3(0.01), 0.05, 0.0) + glint(N, V, 200.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 6.5) {
        col = shade(N, V, vec3(0.98, 0.40, 0.40), 0.6, 0.0);
    } else if (m < 7.5) {
        col = vec3(0.08, 0.01, 0.01);
    } else if (m < 8.5) {
        col = shade(N, V, vec3(0.95, 0.52, 0.45), 0.3, 0.0) + glint(N, V, 80.0, v_hue, vec3(1.0, 0.85, 0.8))*0.25;
    } else if (m < 9.5) {                            // white hair and goatee, frosty
        col = shade(N, V, vec3(0.94), 0.8, 0.0) + vec3(0.8, 0.9, 1.1)*rim*0.35 + glitter(v_obj, 90.0, 0.03, vec3(0.85, 0.9, 1.0))*0.4;
    } else if (m < 10.5) {                           // top hat crown: red and white stripes, white top
        float ang = atan(v_aux.z, v_aux.x);
        float s = step(0.5, fract(ang/(2.0*PI)*14.0));
        vec3 alb = v_aux.y > 2.115 ? WHT : mix(WHT, RED, s);
        col = shade(N, V, alb, 0.3, 0.0) + alb*rim*0.8*pulse + glint(N, V, 90.0, v_hue, vec3(1.0, 0.9, 0.9))*0.25;
    } else if (m < 11.5) {                           // hat band and brim: blue with a ring of white stars
        float ang = atan(v_aux.z, v_aux.x);
        float sec = fract(ang/(2.0*PI)*10.0) - 0.5;
        vec2 sp = vec2(sec*2.0*PI*0.258/10.0, v_aux.y - 1.755);
        float sd = v_aux.y > 1.69 ? star5(sp, 0.034, 0.42) : 1.0;
        col = starField(N, V, BLU, sd, 0.3, floor(ang*1.6) + v_hue, rim, pulse);
    } else if (m < 12.5) {                           // satin bow tie
        col = shade(N, V, vec3(0.80, 0.01, 0.04), 0.25, 0.0) + vec3(2.5, 0.1, 0.12)*rim*0.6*pulse + glint(N, V, 50.0, v_hue, vec3(1.0, 0.3, 0.3))*0.3;
    } else if (m < 13.5) {                           // striped trousers
        float s = step(0.5, fract(v_obj.x*15.0));
        col = shade(N, V, mix(WHT, RED, s), 0.55, 0.0) + vec3(1.0, 0.4, 0.4)*rim*0.3;
    } else if (m < 14.5) {                           // Old Glory: 13 stripes, 50 stars on the canton
        float u = v_aux.x, v = v_aux.y;
        vec2 ph = vec2(u*1.9, v);
        vec3 alb; float sd = 1.0, salt = 0.0;
        if (u < 0.4 && v > 6.0/13.0) {
            vec2 cl = vec2(ph.x/0.76, (v - 6.0/13.0)/(7.0/13.0));
            float c0i = floor(cl.x*12.0 - 1.0), r0i = floor(cl.y*10.0 - 1.0);
            for (int dc = 0; dc <= 1; dc++) for (int dr = 0; dr <= 1; dr++) {
                float c = c0i + float(dc), r = r0i + float(dr);
                if (c < 0.0 || c > 10.0 || r < 0.0 || r > 8.0 || mod(c + r, 2.0) > 0.5) continue;
                vec2 sc = vec2((c + 1.0)/12.0*0.76, 6.0/13.0 + (r + 1.0)/10.0*(7.0/13.0));
                float d = star5(ph - sc, 0.0308, 0.40);
                if (d < sd) { sd = d; salt = c*9.0 + r; }
            }
            col = starField(N, V, BLU, sd, 0.55, salt + v_hue*13.0, rim, pulse);
        } else {
            float k = floor((1.0 - v)*13.0);
            alb = mod(k, 2.0) < 0.5 ? RED : WHT;
            col = shade(N, V, alb, 0.55, 0.0) + alb*vec3(1.6, 1.0, 1.0)*rim*0.6*pulse;
            col += glint(N, V, 40.0, v_hue, alb*0.6 + 0.4)*0.10;
        }
    } else if (m < 15.5) {                           // silver flagpole
        col = shade(N, V, vec3(0.90, 0.91, 0.94), 0.1, 1.0) + glint(N, V, 140.0, v_hue, vec3(0.9, 0.95, 1.0))*0.7;
    } else if (m < 16.5) {                           // rocket paper: red, white and blue spiral wrap
        float ang = atan(v_aux.y, v_aux.x);
        float b = fract(v_aux.z*2.6 + ang/(2.0*PI));
        vec3 alb = b < 0.333 ? RED : b < 0.667 ? WHT : BLU;
        col = shade(N, V, alb, 0.35, 0.0) + alb*rim*1.0*pulse + glint(N, V, 70.0, v_hue, alb*0.5 + 0.5)*0.3;
    } else if (m < 17.5) {                           // candy-apple nose cone
        col = shade(N, V, vec3(0.80, 0.0, 0.03), 0.08, 0.0) + vec3(2.5, 0.05, 0.1)*rim*0.8*pulse + glint(N, V, 200.0, v_hue, vec3(1.0, 0.85, 0.85));
    } else if (m < 18.5) {
        col = shade(N, V, vec3(0.50, 0.34, 0.18), 0.7, 0.0);
    } else if (m < 19.5) {                           // rocket exhaust: white-gold at the nozzle to orange sparks
        float w = clamp(v_aux.x, 0.0, 1.0);
        vec3 f = mix(vec3(13.0, 9.0, 3.0), vec3(12.0, 2.5, 0.3), smoothstep(0.1, 0.8, w));
        col = f*(0.85 + 0.3*sin(T*17.0 + v_obj.y*30.0 + v_hue*30.0))*(1.0 - 0.45*w)*(0.9 + 0.3*kick);
    } else if (m < 20.5) {                           // firework streaks: burst, fly, burn back to the tips, crackle out
        float age = v_a*6.6;
        float fr = length(v_obj)*norm, tier = max(length(v_aux), 0.1);
        float f = fr/tier;
        float cut = 0.15 + 0.6*smoothstep(0.0, 3.2, age);
        float vis = smoothstep(cut - 0.06, cut + 0.12, f)*smoothstep(0.0, 0.05, age)*exp(-age*0.8);
        if (age > 2.0) vis *= 0.25 + 1.6*step(0.55, h13(v_aux*9.13 + floor(T*14.0)));
        if (vis < 0.012) discard;
        float hh = fract(v_hue + (tier < 0.8 ? 0.5 : 0.0));
        vec3 c = pick4(hh, vec3(16.0, 0.9, 1.0), vec3(11.0, 11.0, 13.0), vec3(1.6, 3.6, 18.0), vec3(16.0, 8.5, 1.6));
        c *= 0.85 + 0.3*h13(v_aux*3.7);
        c = mix(c, vec3(13.0, 12.0, 11.0), 0.6*exp(-age*6.0));
        col = c*vis*(0.55 + 1.3*smoothstep(0.88, 1.0, f))*(1.0 + 0.4*kick);
    } else if (m < 21.5) {                           // Liberty Bell bronze, with a darker patina in the hollows
        float pat = 0.6 + 0.4*smoothstep(-0.2, 0.6, N.y + 0.3*sin(v_obj.x*20.0 + v_obj.y*13.0));
        col = shade(N, V, vec3(0.62, 0.40, 0.20)*pat, 0.30, 1.0) + glint(N, V, 80.0, v_hue, vec3(1.0, 0.75, 0.45))*0.6*(0.7 + 0.6*v_w);
    } else if (m < 22.5) {
        col = vec3(0.01, 0.008, 0.005);
    } else if (m < 23.5) {                           // oak yoke
        float g = 0.85 + 0.15*sin(v_obj.x*60.0 + 4.0*sin(v_obj.y*20.0));
        col = shade(N, V, vec3(0.32, 0.18, 0.08)*g, 0.6, 0.0);
    } else if (m < 24.5) {                           // eagle's brown feathers with a golden sheen
        float st = 0.85 + 0.15*sin(v_obj.x*70.0 + v_obj.y*30.0);
        col = shade(N, V, vec3(0.20, 0.10, 0.04)*st, 0.55, 0.0) + vec3(1.2, 0.7, 0.3)*rim*0.45*pulse;
        col += glint(N, V, 50.0, v_hue, vec3(1.0, 0.8, 0.5))*0.10;
    } else if (m < 25.5) {                           // white head and tail
        col = shade(N, V, vec3(0.94, 0.94, 0.92), 0.65, 0.0) + vec3(0.9, 0.95, 1.1)*rim*0.35;
    } else if (m < 26.5) {                           // yellow beak, eyes and feet
        col = shade(N, V, vec3(1.0, 0.68, 0.05), 0.25, 0.0) + glint(N, V, 90.0, v_hue, vec3(1.0, 0.9, 0.5))*0.35;
    } else if (m < 27.5) {                           // patriotic stars: red, white, blue or gold, mirror-glossy with glitter
        vec3 alb = pick4(fract(v_hue*3.7), RED*1.1, WHT, BLU*1.3, GLD);
        float met = fract(v_hue*3.7) > 0.75 ? 1.0 : 0.45;
        col = shade(N, V, alb, 0.10, met) + alb*(0.25 + 1.4*rim)*pulse;
        col += glint(N, V, 150.0, v_hue, mix(alb, vec3(1.0), 0.35))*1.1 + glitter(v_obj, 60.0, 0.06, mix(alb, vec3(1.0), 0.5))*0.6;
    } else if (m < 28.5) {                           // bunting centre: blue with five white stars
        vec2 p = v_aux.xz;
        float ang = atan(p.y, p.x); if (ang < 0.0) ang += 2.0*PI;
        float k = clamp(floor((ang - PI)/(PI/5.0)), 0.0, 4.0);
        float ak = PI + (k + 0.5)*PI/5.0;
        float sd = star5(p - 0.19*vec2(cos(ak), sin(ak)), 0.055, 0.42);
        col = starField(N, V, BLU, sd, 0.5, k + v_hue*11.0, rim, pulse);
    } else if (m < 29.5) {
        col = shade(N, V, RED, 0.5, 0.0) + vec3(2.0, 0.1, 0.12)*rim*0.6*pulse;
    } else if (m < 30.5) {                           // baseball leather
        col = shade(N, V, vec3(0.94, 0.92, 0.86), 0.5, 0.0) + vec3(0.6, 0.6, 0.7)*rim*0.3;
    } else if (m < 31.5) {
        col = shade(N, V, vec3(0.85, 0.02, 0.05), 0.45, 0.0) + vec3(1.5, 0.05, 0.05)*rim*0.4;
    } else if (m < 32.5) {                           // lacquered ash bat
        float g = 0.9 + 0.1*sin(v_obj.y*90.0 + 3.0*sin(v_obj.x*25.0));
        col = shade(N, V, vec3(0.80, 0.60, 0.36)*g, 0.18, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0, 0.9, 0.7))*0.4;
    } else if (m < 33.5) {
        col = shade(N, V, vec3(0.95), 0.12, 0.0) + glint(N, V, 150.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 34.5) {                           // the torch flame: liberty gold, hot at the heart
        float w = clamp(v_aux.x, 0.0, 1.0);
        vec3 f = mix(vec3(14.0, 10.0, 3.5), vec3(13.0, 4.5, 0.4), smoothstep(0.2, 0.95, w));
        col = f*(0.85 + 0.25*sin(T*11.0 + v_obj.x*25.0 + v_hue*30.0))*(1.0 - 0.4*w*w)*(0.9 + 0.3*kick);
    } else {                                         // silver
        col = shade(N, V, vec3(0.90, 0.91, 0.94), 0.12, 1.0) + glint(N, V, 120.0, v_hue, vec3(0.9, 0.95, 1.0))*0.6;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5 && m > 20.5 || tcode > 0.5 && m < 19.5) {      // Old Glory quilt: each object washed in its stripe or canton colour
        vec3 tc = tcode < 1.5 ? vec3(1.0, 0.04, 0.07) : tcode < 2.5 ? vec3(0.92, 0.94, 1.0) : vec3(0.06, 0.18, 1.0);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        col = mix(col, tc*(0.30 + 1.1*lum) + tc*rim*(1.2 + 1.5*v_w), 0.75*tamt);
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";
    /// <summary>
    /// Emits one triangle with no vertex buffer, using gl_VertexID: ids 0, 1 and 2 give (-1,-1),
    /// (3,-1) and (-1,3). That triangle covers the whole clip square, so a draw of three vertices
    /// fills the viewport. Any id other than 1 or 2 falls back to (-1,-1).
    /// </summary>
    public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";
    /// <summary>
    /// Builds a procedural night sky per pixel: off moves gl_FragCoord into the viewport, and q is
    /// centred with y spanning ±0.5 and x scaled by aspect ar. Stars take about 7% of the cells in
    /// a 70-per-unit grid. Five firework slots each repeat with period 3.1 + 0.55·s and phase
    /// s·1.37, and the cycle index ci seeds position, colour and size, so successive bursts differ.
    /// A shell rises for 0.7, then 26 to 39 spokes grow toward a radius of 0.13 to 0.25 while
    /// dropping 0.035·a2². Their glow, collected in flash, lights the fbm haze and the skyline,
    /// which is drawn last so roofs near -0.4 hide lower bursts.
    /// </summary>
    public const string BgFS = @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 5; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 fwCol(float h){
    return h < 0.3 ? vec3(1.0, 0.08, 0.10) : h < 0.55 ? vec3(0.85, 0.88, 1.0) : h < 0.8 ? vec3(0.15, 0.35, 1.0) : vec3(1.0, 0.65, 0.15);
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    vec3 col = mix(c2*0.55, c2*0.12 + vec3(0.0, 0.0, 0.01), smoothstep(-0.5, 0.5, q.y));
    // stars
    vec2 sg = q*70.0; vec2 sc = floor(sg);
    float sh = h21(sc);
    if (sh > 0.93) {
        vec2 sj = vec2(h21(sc + 4.1), h21(sc + 7.7))*0.6 + 0.2;
        float d = length(fract(sg) - sj);
        col += vec3(0.8, 0.85, 1.0)*smoothstep(0.12, 0.0, d)*(0.25 + 0.25*sin(T*1.5 + sh*90.0))*smoothstep(-0.3, 0.1, q.y);
    }
    // smoke haze, lit by the fireworks below
    float f1 = fbm(q*1.6 + vec2(T*0.015, T*0.008));
    float f2 = fbm(q*3.1 - vec2(T*0.02, -T*0.01) + f1);
    float haze = f2*f2;
    vec3 flash = vec3(0.0);
    // distant fireworks
    for (int s = 0; s < 5; s++) {
        float fs = float(s);
        float P = 3.1 + 0.55*fs;
        float tt = T + fs*1.37;
        float ci = floor(tt/P), age = tt - ci*P;
        float h1 = h21(vec2(ci, fs)), h2 = h21(vec2(fs, ci + 3.0)), h3 = h21(vec2(ci + 7.0, fs*3.0));
        vec2 ctr = vec2((h1 - 0.5)*ar*0.9, 0.08 + 0.32*h2);
        vec3 fc_ = fwCol(h3);
        float rise = 0.7;
        if (age < rise) {                                  // the shell climbing, trailing sparks
            float k = age/rise;
            vec2 p = vec2(ctr.x + 0.02*sin(k*9.0), mix(-0.55, ctr.y, 1.0 - (1.0 - k)*(1.0 - k)));
            vec2 d = q - p;
            float trail = exp(-abs(d.x)*400.0)*smoothstep(0.0, -0.12, d.y)*exp(d.y*14.0)*step(d.y, 0.0);
            col += vec3(1.0, 0.7, 0.35)*(exp(-dot(d, d)*20000.0)*3.0 + trail*0.6);
            continue;
        }
        float a2 = age - rise;
        float R = (0.13 + 0.12*h2)*(1.0 - exp(-a2*3.2));
        vec2 d = q - ctr; d.y += 0.035*a2*a2;
        float L = length(d), ang = atan(d.y, d.x);
        float Nr = 26.0 + floor(h1*14.0);
        float rk = floor(ang/(2.0*PI)*Nr + 0.5);
        float da = (ang - rk*2.0*PI/Nr)*L;
        float jitter = 0.85 + 0.15*h21(vec2(rk, ci + fs));
        float Rr = R*jitter;
        float fade = exp(-a2*1.3)*(a2 > 1.4 ? 0.5 + 0.5*step(0.5, h21(vec2(rk, floor(T*12.0)))) : 1.0);
        float head = exp(-(da*da + (L - Rr)*(L - Rr))*42000.0);
        float tail = exp(-da*da*60000.0)*smoothstep(Rr*0.35, Rr, L)*step(L, Rr)*0.35;
        col += fc_*(head*2.2 + tail)*fade;
        flash += fc_*exp(-a2*2.5)*exp(-L*4.0);
    }
    col += flash*0.10 + flash*haze*0.35 + c0*0.03*haze;
    // small-town skyline with a few warm windows
    float bx = floor(q.x*7.0);
    float roof = -0.40 + 0.09*h21(vec2(bx, 3.0)) + 0.04*step(0.75, h21(vec2(bx, 9.0)))*step(abs(fract(q.x*7.0) - 0.5), 0.12);
    if (q.y < roof) {
        col = c2*0.05 + flash*0.02;
        vec2 wg = vec2(q.x*70.0, (q.y + 0.5)*55.0);
        vec2 wc = floor(wg), wf = fract(wg);
        float lit = step(0.72, h21(wc + bx))*step(0.25, wf.x)*step(wf.x, 0.75)*step(0.2, wf.y)*step(wf.y, 0.7);
        col += vec3(1.0, 0.62, 0.25)*lit*0.35*step(q.y, roof - 0.02);
    }
    col *= 1.0 - 0.35*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";
    /// <summary>
    /// Final pass: the global uv must be set before blur runs, and hdr needs mip levels up to 6 for
    /// textureLod. Each blur is a 3×3 tent whose weights sum to 1, and the three bloom weights also
    /// sum to 1. With sdr = 1, a rational filmic curve and a 1/2.2 gamma give display values.
    /// Otherwise 1.0 maps to 203 nits and is softly compressed against 4·peak, so 203 becomes about
    /// 193 at peak 1000. The result is then converted from Rec.709 to Rec.2020 primaries,
    /// saturation-scaled around Rec.2020 luminance, clipped at peak and PQ-encoded over 10000 nits.
    /// </summary>
    public const string PostFS = @"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}";
    }
}
