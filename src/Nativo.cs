/*
 * Holds one DWM window-attribute import and the stylesheet for the printable report. The CSS
 * targets an A4 page. Its custom properties define a teal accent palette plus paired text and
 * background colours for the ok, warning and bad states. The status banner, chip and text classes
 * all reuse that palette.
 */
using System;
using System.Runtime.InteropServices;

namespace Edith
{
    static class Nativo
    {
        /// <summary>
        /// Sets one DWM attribute on a window handle. The value is passed by reference, and size
        /// must be its byte count, which is 4 for an int. The int result is an HRESULT, where 0
        /// means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
    }

    static class EstiloReporte
    {
        /// <summary>
        /// Because this is a verbatim string, each quote inside is doubled, as in the font-family.
        /// print-color-adjust exact keeps the tinted backgrounds when printing. break-inside avoid
        /// keeps cards, recommendation rows and table rows on one page, and .salto starts a new
        /// page. .perf is a grid of three equal columns and .grid has two. Each .barra i segment
        /// takes an equal share of the bar through flex:1. Table rows with class s become teal
        /// section headers and rows with class g become lighter group headers. The first cell in
        /// every row is a grey label column 36% wide.
        /// </summary>
        public const string Css = @"@page { size: A4; margin: 14mm 14mm 16mm 14mm; }
:root{--teal:#0F766E;--teal2:#134E4A;--txt:#111827;--sec:#4B5563;--borde:#E5E7EB;--ok:#15803D;--okb:#DCFCE7;--wn:#B45309;--wnb:#FEF3C7;--bd:#DC2626;--bdb:#FEE2E2}
*{box-sizing:border-box}
body{font-family:""Segoe UI"",Arial,sans-serif;color:var(--txt);font-size:10.5pt;margin:0;-webkit-print-color-adjust:exact;print-color-adjust:exact}
.cab{display:flex;align-items:center;gap:14px;border-bottom:3px solid var(--teal);padding-bottom:10px}
.cab svg{width:52px;height:52px}
.cab h1{margin:0;font-size:20pt;color:var(--teal2);letter-spacing:.5px}
.cab .sub{color:var(--sec);font-size:9pt}
.cab .der{margin-left:auto;text-align:right;font-size:9pt;color:var(--sec)}
.cab .der b{color:var(--txt);font-size:11pt}
.estado{display:flex;align-items:center;gap:16px;border-radius:12px;padding:14px 18px;margin:14px 0}
.estado.ok{background:var(--okb);border:1px solid #86EFAC}.estado.wn{background:var(--wnb);border:1px solid #FCD34D}.estado.bd{background:var(--bdb);border:1px solid #FCA5A5}
.estado .ic{font-size:26pt;line-height:1}
.estado h2{margin:0;font-size:14pt}
.estado.ok h2{color:var(--ok)}.estado.wn h2{color:var(--wn)}.estado.bd h2{color:var(--bd)}
.estado p{margin:3px 0 0;color:var(--sec);font-size:9.5pt}
.estado .cont{margin-left:auto;display:flex;gap:8px}
.chip{border-radius:10px;padding:4px 10px;font-size:8.5pt;font-weight:600;white-space:nowrap}
.c-ok{background:var(--okb);color:var(--ok)}.c-warn{background:var(--wnb);color:var(--wn)}.c-bad{background:var(--bdb);color:var(--bd)}.c-info{background:#F3F4F6;color:var(--sec)}
h3{font-size:11.5pt;color:var(--teal2);margin:14px 0 8px;padding-bottom:4px;border-bottom:1px solid var(--borde)}
.perf{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin-bottom:4px}
.pf{border:1px solid var(--borde);border-radius:10px;padding:9px 12px;break-inside:avoid}
.pf small,.card .t small{color:var(--sec);font-size:7.5pt;text-transform:uppercase;letter-spacing:.4px;font-weight:600}
.pf .v{font-weight:700;font-size:11pt;margin:3px 0}
.barra{display:flex;gap:3px;margin:5px 0 6px}.barra i{flex:1;height:6px;border-radius:3px;background:#E5E7EB}
.pf .d{color:var(--sec);font-size:8.5pt}
.rec{display:flex;gap:10px;align-items:flex-start;padding:8px 0;border-bottom:1px solid #F3F4F6;break-inside:avoid}
.rec .n{min-width:22px;height:22px;border-radius:50%;background:var(--teal);color:#fff;font-weight:700;font-size:9pt;display:flex;align-items:center;justify-content:center}
.rec b{display:block}
.rec span{color:var(--sec);font-size:9.5pt}
.rec .chip{margin-left:auto}
.grid{display:grid;grid-template-columns:1fr 1fr;gap:8px}
.card{border:1px solid var(--borde);border-radius:10px;padding:9px 12px;break-inside:avoid}
.card .t{display:flex;justify-content:space-between;align-items:center}
.card .p{font-weight:600;margin:4px 0 2px}
.card .d{color:var(--sec);font-size:9pt}
.salto{break-before:page}
table{width:100%;border-collapse:collapse;font-size:9pt;margin-bottom:6px}
td{padding:4px 6px;border-bottom:1px solid #F3F4F6;vertical-align:top}
td:first-child{color:var(--sec);width:36%}
tr.s td{background:var(--teal);color:#fff;font-weight:700;font-size:10pt}
tr.g td{background:#F0FDFA;color:var(--teal2);font-weight:600;border-bottom:1px solid var(--borde)}
tr{break-inside:avoid}
.ok{color:var(--ok);font-weight:600}.warn{color:var(--wn);font-weight:600}.bad{color:var(--bd);font-weight:600}.info{color:var(--sec)}
.pie{margin-top:16px;padding-top:8px;border-top:1px solid var(--borde);font-size:7.5pt;color:var(--sec);display:flex;justify-content:space-between;gap:12px}
.pie span{white-space:nowrap}";
    }
}
