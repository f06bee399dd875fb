// Stand-in of the agent panel for this project: the agent page /Alsanex_agente.html. It lists a ready
// message for every type the program's HandleWebMessage takes, sends the edited JSON with
// window.chrome.webview.postMessage, logs what the program posts back and answers
// DICTADO_REQUEST_CONTEXT with a DICTADO_CONTEXT.
namespace PanelStub;

static class Pagina
{
    public const string Html = """
<!doctype html>
<!-- Stand-in of the agent panel for this project (served by stubs/PanelStub). -->
<html lang="es">
<head>
<meta charset="utf-8">
<title>Alsanex · panel de pruebas</title>
<style>
  body { font: 14px system-ui, sans-serif; margin: 12px; display: grid; grid-template-columns: 20em 1fr; gap: 12px; }
  select, textarea, input { width: 100%; box-sizing: border-box; font: 13px monospace; }
  textarea { height: 16em; }
  pre { background: #f4f4f4; padding: 6px; height: 22em; overflow: auto; white-space: pre-wrap; margin: 0; }
  label { display: block; margin-top: 4px; }
  h3 { margin: 6px 0; }
</style>
</head>
<body>
<aside>
  <h3>Mensajes para el programa</h3>
  <select id="lista" size="24"></select>
  <h3>SIP</h3>
  <label>Servidor <input id="sipServer"></label>
  <label>Usuario <input id="sipUser" value="1001"></label>
  <label>Contraseña <input id="sipPass" value="1001"></label>
</aside>
<main>
  <h3 id="titulo">JSON</h3>
  <textarea id="json" spellcheck="false"></textarea>
  <p><button id="enviar">Enviar</button> <span id="aviso"></span></p>
  <div id="estado">SOFTPHONE_STATE: —</div>
  <h3>Mensajes del programa</h3>
  <pre id="log"></pre>
</main>
<script>
const origen = location.origin;
const token = (crypto.randomUUID ? crypto.randomUUID() : String(Math.random()).slice(2)).replace(/-/g, '');
const webview = window.chrome && window.chrome.webview;
const $ = id => document.getElementById(id);
$('sipServer').value = location.hostname;
let peticiones = 0, huella = '', serie = '';
const peticion = () => 'p' + (++peticiones);
const sip = () => ({ server: $('sipServer').value, username: $('sipUser').value, password: $('sipPass').value, port: 5060 });

// Un mensaje listo por cada tipo que atiende el programa; los de texto plano van como cadena.
const listos = {
  SIP_CREDENTIALS: () => ({ type: 'SIP_CREDENTIALS', ...sip() }),
  SOFTPHONE_RESTART: () => ({ type: 'SOFTPHONE_RESTART', ...sip() }),
  SOFTPHONE_CLOSE: () => ({ type: 'SOFTPHONE_CLOSE' }),
  CALL_NUMBER: () => ({ type: 'CALL_NUMBER', number: '1002', contactName: 'Extensión 1002' }),
  TRANSFER_AGENTS: () => ({ type: 'TRANSFER_AGENTS', agents: [{ id: 'a2', nombre: 'Agente 1002', sipUri: 'sip:1002@' + $('sipServer').value, extension: '1002' }] }),
  SOFTPHONE_DTMF: () => ({ type: 'SOFTPHONE_DTMF', digit: '5' }),
  SOFTPHONE_ANSWER: () => ({ type: 'SOFTPHONE_ANSWER' }),
  SOFTPHONE_REJECT: () => ({ type: 'SOFTPHONE_REJECT' }),
  SOFTPHONE_HANGUP: () => ({ type: 'SOFTPHONE_HANGUP' }),
  SOFTPHONE_HOLD: () => ({ type: 'SOFTPHONE_HOLD' }),
  SOFTPHONE_MUTE: () => ({ type: 'SOFTPHONE_MUTE' }),
  SOFTPHONE_TOGGLE_CONNECTION: () => ({ type: 'SOFTPHONE_TOGGLE_CONNECTION' }),
  SOFTPHONE_TRANSFER_BLIND: () => ({ type: 'SOFTPHONE_TRANSFER_BLIND', targetSipUri: 'sip:1002@' + $('sipServer').value }),
  SOFTPHONE_TRANSFER_ATTENDED: () => ({ type: 'SOFTPHONE_TRANSFER_ATTENDED', targetSipUri: 'sip:1002@' + $('sipServer').value }),
  SOFTPHONE_CANCEL_CONSULT: () => ({ type: 'SOFTPHONE_CANCEL_CONSULT' }),
  SOFTPHONE_GET_AUDIO_DEVICES: () => ({ type: 'SOFTPHONE_GET_AUDIO_DEVICES' }),
  SOFTPHONE_SET_AUDIO_DEVICE: () => ({ type: 'SOFTPHONE_SET_AUDIO_DEVICE', deviceType: 'input', deviceIndex: 0 }),
  SOFTPHONE_SET_NOISE_GATE: () => ({ type: 'SOFTPHONE_SET_NOISE_GATE', enabled: true, threshold: 500 }),
  SOFTPHONE_MODE: () => ({ type: 'SOFTPHONE_MODE', mode: 'lateral-derecha' }),
  INCOMING_CALLER_NAME: () => ({ type: 'INCOMING_CALLER_NAME', number: '1002', nombre: 'Lucía Pérez' }),
  CALL_TOAST_SUPPRESSED: () => ({ type: 'CALL_TOAST_SUPPRESSED', suppressed: false }),
  CONSULT_INCOMING: () => ({ type: 'CONSULT_INCOMING', consultId: 'c' + Date.now(), titulo: 'Consulta del agente IA', resumen: 'El cliente pide un reembolso de 40 €.', decision: true }),
  CONSULT_ENDED: () => ({ type: 'CONSULT_ENDED' }),
  SESION_TOKEN: () => ({ type: 'SESION_TOKEN', token }),
  DICTADO_BOOTSTRAP: () => ({ type: 'DICTADO_BOOTSTRAP', apiBaseUrl: origen, cuentaId: 1, agenteId: 'agente-1', token }),
  DICTADO_RELOAD: () => ({ type: 'DICTADO_RELOAD' }),
  DICTADO_TEARDOWN: () => ({ type: 'DICTADO_TEARDOWN' }),
  DICTADO_MICROFONOS_PEDIR: () => ({ type: 'DICTADO_MICROFONOS_PEDIR' }),
  DICTADO_MICROFONO_ELEGIR: () => ({ type: 'DICTADO_MICROFONO_ELEGIR', id: null }),
  DICTADO_CONTEXT: () => ({ type: 'DICTADO_CONTEXT', requestId: '', customerName: 'Lucía Pérez', customerLanguage: 'es',
    customerEmail: 'lucia@example.com', customerPhone: '1002', conversationType: 'chat',
    lastMessages: [{ role: 'cliente', text: '¿Podéis cambiar la fecha de mi pedido?' }, { role: 'agente', text: 'Lo miro ahora mismo.' }],
    agentRole: 'agente de soporte', companyName: 'Alsanex' }),
  NOTIFY: () => ({ type: 'NOTIFY', toast: { source: 'chat', conversationId: 'conv-' + Date.now(), senderName: 'Lucía Pérez', messagePreview: 'Hola, ¿me ayudáis?', isUnassigned: true } }),
  REMINDER: () => ({ type: 'REMINDER', reminder: { taskId: 7, kind: 'calendar', encabezado: 'RECORDATORIO', titulo: 'Llamar a Lucía',
    cuando: 'En 10 minutos', descripcion: 'Confirmar la nueva fecha del pedido', ubicacion: 'Teléfono', color: '#8B5CF6', tieneVideo: false } }),
  LORVERO_ABRIR: () => ({ type: 'LORVERO_ABRIR', certificadoId: 1, url: 'https://dehu.redsara.es/' }),
  TUNEL_ROBOT_ABRIR: () => ({ type: 'TUNEL_ROBOT_ABRIR', tareaId: 1, token }),
  CERTS_EQUIPO_LISTAR: () => ({ type: 'CERTS_EQUIPO_LISTAR', peticion: peticion() }),
  CERT_INSTALAR: () => ({ type: 'CERT_INSTALAR', peticion: peticion(), certificadoId: 1 }),
  CERT_SUBIR: () => ({ type: 'CERT_SUBIR', peticion: peticion(), huella }),
  CERT_QUITAR: () => ({ type: 'CERT_QUITAR', peticion: peticion(), huella }),
  CERT_PROPIEDADES: () => ({ type: 'CERT_PROPIEDADES', peticion: peticion(), huella }),
  CERT_CADENA: () => ({ type: 'CERT_CADENA', peticion: peticion(), serie }),
  CERT_FIRMAR: () => ({ type: 'CERT_FIRMAR', peticion: peticion(), huella, datos: btoa('documento de prueba'), motivo: 'Firma de prueba desde el panel' }),
  REMEMBER_EMAIL: () => ({ type: 'REMEMBER_EMAIL', email: 'agente@example.com' }),
  REMEMBER_PASSWORD: () => ({ type: 'REMEMBER_PASSWORD', password: 'contraseña' }),
  AUTOARRANQUE: () => ({ type: 'AUTOARRANQUE', activo: false }),
  'count:N (contador en la barra de tareas)': () => 'count:3',
  'URL: (barra de dirección)': () => 'URL:' + location.href,
};

const lista = $('lista');
for (const nombre of Object.keys(listos)) lista.add(new Option(nombre, nombre));
lista.onchange = () => {
  const m = listos[lista.value]();
  $('titulo').textContent = lista.value;
  $('json').value = typeof m === 'string' ? m : JSON.stringify(m, null, 2);
};

function log(linea) {
  $('log').textContent += new Date().toLocaleTimeString() + ' ' + linea + '\n';
  $('log').scrollTop = $('log').scrollHeight;
}

function enviar(texto) {
  if (!webview) { $('aviso').textContent = 'Sin WebView2: esta página se abre dentro del programa.'; return; }
  webview.postMessage(texto);
  log('→ ' + texto.replace(/\s+/g, ' '));
}

$('enviar').onclick = () => {
  let texto = $('json').value.trim();
  if (texto.startsWith('{')) {
    try { texto = JSON.stringify(JSON.parse(texto)); }
    catch (e) { $('aviso').textContent = 'JSON no válido: ' + e.message; return; }
  }
  $('aviso').textContent = '';
  enviar(texto);
};

if (webview) webview.addEventListener('message', e => {
  const texto = typeof e.data === 'string' ? e.data : JSON.stringify(e.data);
  let m = null;
  try { if (texto.startsWith('{')) m = JSON.parse(texto); } catch { }
  if (m && m.type === 'SOFTPHONE_STATE') { $('estado').textContent = 'SOFTPHONE_STATE: ' + texto; return; }
  log('← ' + texto);
  if (m && m.type === 'DICTADO_REQUEST_CONTEXT') enviar(JSON.stringify({ ...listos.DICTADO_CONTEXT(), requestId: m.requestId }));
  // La huella y la serie del último certificado que llegue sirven para los mensajes de certificados.
  const d = m && (m.type === 'CERT_EQUIPO_RESPUESTA' || m.tipo === 'CERT_EQUIPO_RESPUESTA') && m.datos;
  const c = Array.isArray(d) ? d[0] : d;
  if (c && c.huella) huella = c.huella;
  if (c && c.serie) serie = c.serie;
});
else $('aviso').textContent = 'Sin WebView2: esta página se abre dentro del programa.';

// Al salir, el programa llama a esta función para cerrar la sesión del agente.
window.cerrarSesionCompleta = () => { enviar(JSON.stringify(listos.DICTADO_TEARDOWN())); enviar(JSON.stringify(listos.SOFTPHONE_CLOSE())); };

lista.value = 'SIP_CREDENTIALS';
lista.onchange();
</script>
</body>
</html>
""";
}
