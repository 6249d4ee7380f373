/*
 * Looks up user-interface text by dotted key in per-language tables and publishes the results as
 * WPF application resources. SetLanguage chooses the language, falling back to "en" for an unknown
 * code, then rewrites the resources and finally raises LanguageChanged, so listeners already see
 * the new texts. T, TryT, Category and Pack all resolve through the same chain: the current
 * language's table first, then the English table, then a fallback that differs per method. The
 * shared state is the Current code and the Tables map, and the "en" entry is indexed directly
 * rather than through TryGetValue, so it has to be present. FillTables and FillEs build the
 * non-English tables, with FillEs holding the Spanish texts.
 */
using System.Text.Json;
using System.Windows;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

public static partial class Loc
{
    /// <summary>
    /// Raised by SetLanguage only after the resources have been rewritten, so a handler that reads
    /// Loc.* resources or calls T already gets the new language. Being a static event, it keeps
    /// each subscriber reachable until that subscriber removes its handler; with no subscribers the
    /// null-conditional call does nothing.
    /// </summary>
    public static event Action LanguageChanged;

    /// <summary>
    /// Order matters here: resources are refreshed before the event fires, and swapping the two
    /// would let handlers read the previous language's resource texts. Handlers run synchronously
    /// inside this call, after Current has already changed.
    /// </summary>
    public static void SetLanguage(string code)
    {
        // An unknown code never becomes Current: when Tables has no "pt" entry, SetLanguage("pt")
        // stores "en" and every later lookup answers from the English table, whereas
        // SetLanguage("es") keeps "es".
        Current = Tables.ContainsKey(code) ? code : "en";
        ApplyToResources();
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Resolves a key to display text and falls back step by step, so a missing translation shows
    /// up on screen as its dotted key instead of as blank text or an exception.
    /// </summary>
    public static string T(string key)
    {
        // A key missing from the current table falls through to English key by key, so a partly
        // translated language still shows every text. For example, with Current "es",
        // "about.title" gives "Acerca de BravoVel", while a key absent from the Spanish table
        // gives its English wording.
        if (Tables.TryGetValue(Current, out var t) && t.TryGetValue(key, out var value))
            return value;
        // The English table is indexed directly, not through TryGetValue, so it has to exist for
        // this fallback to work at all.
        if (Tables["en"].TryGetValue(key, out var english))
            return english;
        // Last resort: a key that neither table holds, such as "no.such.key", comes back unchanged
        // as "no.such.key".
        return key;
    }

    /// <summary>
    /// Resolves the text first and then formats it, so the placeholders come from whichever table
    /// answered. With Current "es", T("link.daysAgo", 3) gives "hace 3 días". string.Format throws
    /// FormatException when a text names an index with no matching argument, e.g.
    /// "clipsync.phoneLine", which uses {0}, {1} and {2}, called with only two arguments.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);

    // the string for a key in the current language, or null when that key does not exist at
    // all, unlike T(), which falls back to the English text or the raw key
    public static string TryT(string key)
    {
        // This is the same two-step lookup as T, current language then English; only the result of
        // a total miss differs.
        if (Tables.TryGetValue(Current, out var t) && t.TryGetValue(key, out var value))
            return value;
        if (Tables["en"].TryGetValue(key, out var english))
            return english;
        // Returning null instead of the key lets callers chain their own fallback with ??, which
        // is how Category and Pack reach the rules' label or the id.
        return null;
    }

    // a category's label: the rules' translation when there is one, else cat.<id>, else the
    // label the rules ship with, else the id itself
    public static string Category(string id, string rulesLabel = null)
    {
        // RulesI18n is asked first, and cat.<id> is looked up only when it yields null. Because
        // TryT also falls back to English, an English cat.<id> entry outranks rulesLabel even
        // while another language is current.
        var translated = RulesI18n.Category(id) ?? TryT("cat." + id);
        if (translated != null)
            return translated;
        // Null and empty rulesLabel are treated alike. With no translation, Category("x", "")
        // returns "x", while Category("x", "Label") returns "Label".
        return !string.IsNullOrEmpty(rulesLabel) ? rulesLabel : id;
    }

    // a pack's text, by its key (pack.<id>) when it has a translation, else the label the
    // rules ship with, else the id itself
    public static string Pack(string id, string rulesLabel = null)
    {
        // Unlike Category there is no rules-side translation step; pack.<id> goes straight through
        // TryT, trying the current language and then English.
        var translated = TryT("pack." + id);
        if (translated != null)
            return translated;
        // Same final fallback as Category: a non-empty rulesLabel wins, otherwise the raw id is
        // shown.
        return !string.IsNullOrEmpty(rulesLabel) ? rulesLabel : id;
    }

    /// <summary>
    /// Can be called on its own to republish the texts without raising LanguageChanged; SetLanguage
    /// calls it just before firing the event.
    /// </summary>
    public static void ApplyToResources()
    {
        // Without a running WPF Application there is nowhere to publish, so the method returns and
        // only direct T-style lookups reflect the language. SetLanguage still raises
        // LanguageChanged in that case.
        if (Application.Current == null)
            return;
        // Values are assigned through the indexer, so each call replaces the earlier language's
        // value under the same Loc. key rather than adding a second entry. XAML that uses
        // DynamicResource follows the replacement; StaticResource references keep the value read
        // when they were loaded.
        var resources = Application.Current.Resources;
        // Only keys in the English table are published, so a key that exists only in another
        // language never reaches the resources. Each text is stored as "Loc." + key; for example,
        // "Loc.about.title" holds "Acerca de BravoVel" while Spanish is current. Texts are stored
        // unformatted, so placeholders such as {0} stay literal in the resource.
        foreach (var key in Tables["en"].Keys)
            resources["Loc." + key] = T(key);
    }

    /// <summary>
    /// Builds a fresh map from language code to that language's key-to-text table on every call,
    /// with one entry each for es, fr, de and ja. "en" is not built here, yet T, TryT and
    /// ApplyToResources index it directly. Because the initializer uses the indexer form, a
    /// repeated language code would silently keep the later table instead of throwing.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> FillTables() => new()
    {
        ["es"] = FillEs(),
        ["fr"] = FillFr(),
        ["de"] = FillDe(),
        ["ja"] = FillJa(),
    };

    /// <summary>
    /// Spanish texts keyed by the same dotted names the lookups use, grouped by feature prefix such
    /// as about., clipsync., company., family., settings. and tray. Only keys that also appear in
    /// the English table reach the application resources; T and TryT can still return any of them
    /// directly. Texts carry {0}, {1} and {2} placeholders that T(key, args) fills, so using an
    /// index beyond the arguments a caller passes makes string.Format throw, and any literal brace
    /// would have to be doubled. A key written twice keeps the later text silently instead of
    /// throwing as Add would.
    /// </summary>
    private static Dictionary<string, string> FillEs() => new Dictionary<string, string>
    {
        ["about.available"] = "La versión {0} está disponible.",
        ["about.by"] = "BravoVel de ObroTia",
        ["about.cancelledOffline"] = "No se comprobó: el modo sin conexión está activado.",
        ["about.check"] = "Buscar actualizaciones",
        ["about.checking"] = "Comprobando…",
        ["about.close"] = "Cerrar",
        ["about.disclaimer"] = "BravoVel ayuda a evitar filtraciones, pero no puede detectarlo todo; sigues siendo responsable de lo que envías. Usar BravoVel implica aceptar los Términos de uso.",
        ["about.download"] = "Descargar e instalar",
        ["about.failed"] = "No se pudo buscar actualizaciones: {0}",
        ["about.noAuto"] = "BravoVel nunca busca actualizaciones por su cuenta.",
        ["about.offlineAsk"] = "El modo sin conexión está activado. ¿Permitir esta búsqueda de actualizaciones? No envía nada sobre ti, solo una solicitud a api.github.com del número de la última versión.",
        ["about.privacy"] = "Política de privacidad",
        ["about.rules"] = "Reglas de detección {0}",
        ["about.runtime"] = "Entorno {0}",
        ["about.source"] = "Código fuente en GitHub",
        ["about.support"] = "☕ Apoya a BravoVel (Buy me a coffee)",
        ["about.terms"] = "Términos de uso",
        ["about.title"] = "Acerca de BravoVel",
        ["about.upToDate"] = "Estás al día (versión {0}).",
        ["about.version"] = "Versión {0}",
        ["about.website"] = "Sitio web de BravoVel",
        ["alert.fullDetails"] = "Abrir todos los detalles…",
        ["alert.notSensitive"] = "No es sensible",
        ["alert.notSensitiveHint"] = "No volver a marcar estos valores (se añaden a tu lista de permitidos, compartida con la extensión del navegador)",
        ["alert.reasonLabel"] = "Tu empresa pregunta por qué envías esto sin enmascarar (se comparte con tus administradores, máx. 200 caracteres). Después elige de nuevo Enviar de todos modos.",
        ["alert.reasonNeeded"] = "Escribe primero un motivo breve y después elige Enviar de todos modos.",
        ["clipsync.cancel"] = "Cancelar",
        ["clipsync.close"] = "Cerrar",
        ["clipsync.confirm"] = "{0} quiere emparejarse. Comprueba que el teléfono muestra el mismo código:",
        ["clipsync.connected"] = " — conectado",
        ["clipsync.enable"] = "Sincronizar el portapapeles con los teléfonos emparejados",
        ["clipsync.expired"] = "Este código ha caducado.",
        ["clipsync.failed"] = "El emparejamiento no se completó ({0}). Obtén un código nuevo e inténtalo de nuevo.",
        ["clipsync.firewall"] = "La primera vez, Windows puede preguntar si BravoVel puede usar redes: permite solo las redes privadas.",
        ["clipsync.held"] = "No se envió a tu teléfono",
        ["clipsync.heldBody"] = "El texto copiado contiene {0}. Se queda en este PC.",
        ["clipsync.intro"] = "Sincroniza el texto copiado entre este PC y BravoVel Keyboard en tu teléfono Android. En el teléfono: BravoVel Keyboard › Ajustes › Portapapeles › Sincronizar el portapapeles con el PC › Emparejar con el PC y escanea este código.",
        ["clipsync.newCode"] = "Código nuevo",
        ["clipsync.noNetwork"] = "Este PC no tiene dirección de red local. Conéctate a Wi-Fi o Ethernet y obtén un código nuevo.",
        ["clipsync.noPhones"] = "Aún no hay ningún teléfono emparejado.",
        ["clipsync.off"] = "La sincronización del portapapeles está desactivada. Marca la casilla de abajo para emparejar un teléfono.",
        ["clipsync.ok"] = "Aceptar",
        ["clipsync.pair"] = "Emparejar",
        ["clipsync.paired"] = "Emparejado con {0}.",
        ["clipsync.phoneLine"] = "{0} — emparejado {1}{2}",
        ["clipsync.phones"] = "Teléfonos emparejados",
        ["clipsync.policyOff"] = "Tu organización ha desactivado la sincronización del portapapeles.",
        ["clipsync.privacy"] = "Solo red local: el teléfono se conecta directamente a este PC por tu Wi-Fi, con cifrado de extremo a extremo (AES-256-GCM). Nada pasa por los servidores de BravoVel ni por internet, y funciona en modo sin conexión. Lo que no se entrega en 3 minutos se descarta. No se envían copias de gestores de contraseñas ni elementos con datos sensibles.",
        ["clipsync.sendAnyway"] = "Enviar de todos modos",
        ["clipsync.startFailed"] = "La sincronización del portapapeles no pudo escuchar en la red local: {0}",
        ["clipsync.title"] = "Emparejar un teléfono",
        ["clipsync.unpair"] = "Desemparejar",
        ["clipsync.waiting"] = "Esperando a tu teléfono… (código válido durante {0})",
        ["company.adminMessage"] = "Mensaje de tu administrador: {0}",
        ["company.endsAt"] = "Finaliza: {0}",
        ["company.err.expired"] = "La suscripción de esta empresa ha caducado. Consulta a tu administrador.",
        ["company.err.invalid_id"] = "No es un ID de empresa válido. Tiene el formato VG-XXXX-XXXX-XXXX.",
        ["company.err.network"] = "No se pudo conectar con el servidor de BravoVel. Comprueba tu conexión e inténtalo de nuevo.",
        ["company.err.no_override"] = "Tu empresa no ha definido una contraseña de anulación. Consulta a tu administrador.",
        ["company.err.not_linked"] = "Este PC no está vinculado a ninguna empresa.",
        ["company.err.seat_limit"] = "Tu empresa ha usado todas sus licencias. Pide a tu administrador que libere una.",
        ["company.err.server"] = "El servidor de BravoVel dio una respuesta inesperada. Inténtalo más tarde.",
        ["company.err.suspended"] = "La suscripción de esta empresa está suspendida. Consulta a tu administrador.",
        ["company.err.unknown_company"] = "Ninguna empresa tiene ese ID. Compruébalo con tu administrador.",
        ["company.err.wrong_password"] = "Contraseña de anulación incorrecta.",
        ["company.idLabel"] = "ID de empresa",
        ["company.lastError"] = "Último problema de sincronización: {0}",
        ["company.lastSync"] = "Última sincronización: {0}",
        ["company.link"] = "Vincular",
        ["company.linkedTo"] = "Vinculado a {0}",
        ["company.linking"] = "Vinculando…",
        ["company.lock"] = "Bloquear",
        ["company.lockedNote"] = "Tu empresa ha bloqueado la configuración. La contraseña de anulación la desbloquea en este PC durante 8 horas.",
        ["company.managedBy"] = "Gestionado por {0}",
        ["company.never"] = "nunca",
        ["company.notLinked"] = "Sin vincular. Introduce el ID de empresa de tu administrador para recibir la configuración de tu empresa. No se envía nada hasta que vincules.",
        ["company.notLockedNote"] = "Tu empresa te permite cambiar la configuración en este PC.",
        ["company.overridePassword"] = "Contraseña de anulación",
        ["company.plan"] = "Plan: {0}",
        ["company.privacy"] = "Los PC vinculados solo envían recuentos (día, aplicación, detector, categoría, gravedad, acción), registros breves de \"Enviar de todos modos\" y del enmascarado forzado (hora, aplicación, detector, gravedad y tu motivo si la empresa lo pide), recuentos de uso de aplicaciones de IA y datos del equipo (ID aleatorio, nombre del PC, versión). Nunca texto, valores, títulos de ventanas ni nombres de archivo.",
        ["company.status"] = "Estado: {0}",
        ["company.status.active"] = "activa",
        ["company.status.deleted"] = "ya no existe en el servidor",
        ["company.status.expired"] = "caducada (se sigue aplicando la última configuración)",
        ["company.status.suspended"] = "suspendida (se sigue aplicando la última configuración)",
        ["company.syncNow"] = "Sincronizar ahora",
        ["company.synced"] = "La configuración de la empresa está al día.",
        ["company.syncing"] = "Sincronizando…",
        ["company.title"] = "Empresa",
        ["company.unlink"] = "Desvincular",
        ["company.unlinkConfirm"] = "¿Desvincular este PC de {0}? La configuración de la empresa dejará de actualizarse y aplicarse. Tu configuración actual se mantiene.",
        ["company.unlinkNeedsPassword"] = "La configuración está bloqueada: introduce arriba la contraseña de anulación para desvincular.",
        ["company.unlinked"] = "Este PC ya no está vinculado a ninguna empresa.",
        ["company.unlock"] = "Desbloquear",
        ["company.unlockedUntil"] = "Configuración desbloqueada en este PC hasta las {0}.",
        ["family.age"] = "Edad",
        ["family.apply"] = "Aplicar",
        ["family.badPin"] = "El PIN debe tener de 4 a 12 dígitos.",
        ["family.byPolicy"] = "Definido por tu organización: no se puede cambiar ni desbloquear aquí.",
        ["family.lockNow"] = "Bloquear ahora",
        ["family.lockedByAdmin"] = "Tu administrador ha bloqueado la configuración.",
        ["family.lockedOut"] = "Demasiados PIN incorrectos. Inténtalo más tarde.",
        ["family.newPin"] = "PIN nuevo (de 4 a 12 dígitos)",
        ["family.newPinFirst"] = "Elige un PIN parental (de 4 a 12 dígitos) para que un menor no pueda cambiar esto",
        ["family.off"] = "Desactivada",
        ["family.pin"] = "PIN parental",
        ["family.pinRequired"] = "Elige primero un PIN parental.",
        ["family.private"] = "Se comprueba solo en este PC: no se envía nada a ningún sitio y no se guarda ningún texto. El historial guarda solo el tema y la hora. Es una ayuda, no una garantía.",
        ["family.saved"] = "Guardado.",
        ["family.status.off"] = "Desactivada",
        ["family.status.on"] = "Activada: {0}",
        ["family.status.policy"] = "Activada: {0} (definido por tu organización)",
        ["family.status.unlocked"] = "Desbloqueada por un adulto hasta las {0}",
        ["family.title"] = "Protección familiar",
        ["family.unlock15"] = "Desbloquear 15 min",
        ["family.unlock60"] = "Desbloquear 1 h",
        ["family.what"] = "Revisa lo que se escribe en todas las aplicaciones de este PC (aplicaciones de IA como Claude, ChatGPT y Copilot, Office, aplicaciones de chat, el Bloc de notas, la búsqueda de Windows y los navegadores sin la extensión de BravoVel) y elimina las solicitudes no adecuadas para la edad (contenido sexual, métodos de autolesión, armas, drogas, apuestas, retos peligrosos y más) antes de que se envíen. Los campos de contraseña nunca se leen. Más estricta cuanto menor es la edad. Las preguntas de educación sexual, salud, seguridad y búsqueda de ayuda siguen pasando.",
        ["family.wrongPin"] = "PIN incorrecto.",
        ["link.browserOff"] = "{0}: extensión de BravoVel desactivada (vista {1})",
        ["link.browserOn"] = "{0}: extensión de BravoVel activada; comprueba {0} y esta aplicación no interviene (vista {1})",
        ["link.browserStale"] = "{0}: extensión de BravoVel sin señal desde hace {1}",
        ["link.daysAgo"] = "hace {0} días",
        ["link.hoursAgo"] = "hace {0} h",
        ["link.justNow"] = "ahora mismo",
        ["link.linked"] = "Vinculado con la extensión del navegador ✓ (vista {0})",
        ["link.minAgo"] = "hace {0} min",
        ["link.notLinked"] = "Extensión del navegador sin vincular",
        ["link.notLinkedSeen"] = "Extensión del navegador sin vincular (vista {0})",
        ["outlook.addFromFile"] = "Añadir en Outlook (cualquier versión)…",
        ["outlook.byPolicy"] = "Gestionado por tu organización (directiva OutlookAddin).",
        ["outlook.guide"] = "Guía de implementación para TI",
        ["outlook.heading"] = "BravoVel para Outlook",
        ["outlook.honest"] = "Outlook no ofrece una instalación silenciosa compatible para un solo usuario. \"Instalar para Outlook clásico\" registra el complemento como lo hacen las herramientas para desarrolladores de Office (un valor del registro, que Quitar elimina); aun así, Outlook puede cargar solo los complementos instalados en tu buzón. Nuevo Outlook, Outlook en la web y Mac: usa \"Añadir en Outlook\" (abre aka.ms/olksideload → Mis complementos → Agregar desde archivo) o pide a TI que lo implemente desde el centro de administración de Microsoft 365, que además activa la comprobación al enviar para todos.",
        ["outlook.install"] = "Instalar para Outlook clásico",
        ["outlook.remove"] = "Quitar",
        ["outlook.status"] = "Comprobar estado",
        ["outlook.title"] = "Complemento de Outlook",
        ["outlook.what"] = "Comprueba cada correo en Outlook al pulsar Enviar (Smart Alerts) y enmascara lo que elijas, dentro de Outlook. Funciona en Outlook en la web, el nuevo Outlook y Outlook clásico para Windows y Outlook para Mac.",
        ["outlook.working"] = "Descargando y comprobando el manifiesto desde bravovel.example…",
        ["redact.done"] = "Se censuraron {0} elemento(s) sensible(s). Guardado como {1}.",
        ["redact.failed"] = "No se pudo censurar el documento. Los detalles están en el registro de operaciones.",
        ["redact.labelNote"] = "Este documento lleva la etiqueta de confidencialidad de Microsoft {0}; la copia censurada la conserva.",
        ["redact.none"] = "No se encontró nada sensible. Se guardó una copia como {0}.",
        ["redact.openFolder"] = "¿Mostrar el archivo en su carpeta?",
        ["redact.pick"] = "Elige un documento que censurar",
        ["redact.working"] = "Censurando {0}…",
        ["settings.about"] = "Acerca de…",
        ["settings.addCurrent"] = "Añadir la aplicación que uso ahora",
        ["settings.addCurrentAdded"] = "Se añadió {0}.",
        ["settings.addCurrentCountdown"] = "Cambia a la aplicación… {0}",
        ["settings.addCurrentNone"] = "No se capturó ninguna aplicación: cambia a ella en 3 segundos e inténtalo de nuevo.",
        ["settings.browsersNote"] = "Los navegadores con la extensión de BravoVel activada quedan a cargo de la extensión: un aviso por pegado, nunca dos.",
        ["settings.coverBrowsers"] = "Cubrir los navegadores donde la extensión de BravoVel está desactivada, no instalada o no responde (chats de IA: Intro y pegar; otras páginas: solo pegar)",
        ["settings.customInvalid"] = "({0} regla(s) personalizada(s) tienen un patrón no válido y se omiten.)",
        ["settings.devices"] = "Unidades USB e impresión",
        ["settings.devicesNote"] = "BravoVel comprueba cada archivo Word, Excel, PowerPoint, PDF y de texto que se escribe en una unidad USB, y cada documento impreso desde una aplicación supervisada, en busca de datos sensibles y etiquetas protegidas. Una aplicación de Windows no puede detener la copia ni la impresión en sí (eso requiere un controlador de dispositivo o la gestión de dispositivos de tu empresa), así que Bloquear elimina el archivo copiado de la unidad USB justo después de escribirse y cancela el trabajo en la cola de impresión. Los archivos que ya estaban en la unidad nunca se tocan.",
        ["settings.documentApps"] = "Editores de documentos: solo se comprueba lo que pegas, Intro crea una línea nueva",
        ["settings.documentAppsNote"] = "Cualquier otra aplicación supervisada se trata como entrada de chat o IA: el texto escrito se analiza al pulsar Intro (Mayús+Intro nunca se intercepta). Los paneles de Copilot dentro de estos editores siempre se analizan.",
        ["settings.everyApp"] = "Proteger todas las aplicaciones (comprobar lo que pegas en todas, salvo las exclusiones de abajo)",
        ["settings.exclusions"] = "Exclusiones de \"Proteger todas las aplicaciones\" (nombres de procesos separados por comas):",
        ["settings.gitHook"] = "Comprobar secretos en los commits de git (todos los repositorios)",
        ["settings.gitHookNote"] = "Detiene un commit que añade claves, contraseñas u otros datos de alto riesgo y muestra el archivo y la línea. Se ejecuta localmente; el hook pre-commit de cada repositorio sigue ejecutándose. Omítelo una vez con git commit --no-verify.",
        ["settings.imageScan"] = "Comprobar el texto de imágenes y capturas pegadas (OCR de Windows, en este PC)",
        ["settings.labels"] = "Etiquetas de confidencialidad protegidas",
        ["settings.labelsByPolicy"] = "Siempre protegidas por tu organización: {0}",
        ["settings.labelsNote"] = "Etiquetas de confidencialidad de Microsoft (Purview) cuyos archivos no deben salir de este PC por una aplicación supervisada, una unidad USB o una impresora: un nombre o ID de etiqueta por línea (por ejemplo Confidencial, Altamente confidencial). Se comparte con la extensión del navegador.",
        ["settings.linkShared"] = "Compartido con la extensión del navegador: protección activada/desactivada, idioma, gravedad mínima, categorías, paquetes de reglas, modo sin conexión, {0} entrada(s) de la lista de permitidos, {1} regla(s) personalizada(s), {2} detector(es) desactivado(s).",
        ["settings.mode.block"] = "Bloquear",
        ["settings.mode.monitor"] = "Supervisar (anotar en el historial)",
        ["settings.mode.off"] = "Desactivado",
        ["settings.mode.warn"] = "Avisar",
        ["settings.printBlockedApps"] = "En el modo Bloquear, cancelar siempre los trabajos de impresión de estas aplicaciones (separadas por comas):",
        ["settings.printMode"] = "Impresión desde aplicaciones supervisadas",
        ["settings.strictness"] = "Rigor por aplicación",
        ["settings.strictnessNote"] = "Una por línea, p. ej. \"WhatsApp = relaxed\" o \"claude = strict\". strict lo marca todo, relaxed solo riesgos altos y críticos, off desactiva las comprobaciones en esa aplicación.",
        ["settings.terms"] = "Términos de la empresa",
        ["settings.termsNote"] = "Nombres en clave de proyectos, de clientes o de servidores internos: uno por línea. Se buscan como palabras completas, sin distinguir mayúsculas, y se tratan como confidenciales. Se comparte con la extensión del navegador.",
        ["settings.updatedFromBrowser"] = "Esta configuración acaba de actualizarse desde la extensión del navegador (gana el cambio más reciente).",
        ["settings.usbMode"] = "Archivos copiados a unidades USB o extraíbles",
        ["snooze.title"] = "Dejar de marcar \"{0}\" en {1}",
        ["tray.about"] = "Acerca de BravoVel…",
        ["tray.appListManaged"] = "Tu empresa elige qué aplicaciones se protegen.",
        ["tray.clipFormatsLost"] = "BravoVel leyó tu mensaje en {0} a través del portapapeles. El texto, HTML, RTF, archivos e imágenes del portapapeles se restauraron; otros formatos de otras aplicaciones no se pudieron restaurar.",
        ["tray.clipSync"] = "Sincronizar el portapapeles con el teléfono",
        ["tray.focusLostEnter"] = "Vuelve a hacer clic en el cuadro de {0} y pulsa Intro de nuevo para enviar.",
        ["tray.focusLostMasked"] = "El texto enmascarado está en tu portapapeles. Vuelve a hacer clic en el cuadro de {0} y pulsa Ctrl+V.",
        ["tray.focusLostMaskedEnter"] = "El mensaje enmascarado está en tu portapapeles. Vuelve a hacer clic en el cuadro de {0}, selecciona todo, pulsa Ctrl+V y luego Intro.",
        ["tray.focusLostPaste"] = "Vuelve a hacer clic en el cuadro de {0} y pulsa Ctrl+V de nuevo para pegar.",
        ["tray.imageNotPasted"] = "La imagen no se pegó: BravoVel no pudo encontrar dónde está el texto sensible. Recorta o difumina esa parte y vuelve a pegarla.",
        ["tray.injectFailed"] = "BravoVel no pudo reenviar una tecla a la aplicación, así que dejó de interceptar esa tecla en esta sesión (detalles en el registro de operaciones).",
        ["tray.latest"] = "Detalles del último aviso…",
        ["tray.managedBy"] = "Gestionado por {0}",
        ["tray.maskedOnClipboard"] = "Tu portapapeles contiene ahora la copia enmascarada, no el original.",
        ["tray.notProtectedApp"] = "{0} no está protegida",
        ["tray.pairPhone"] = "Emparejar un teléfono…",
        ["tray.protectApp"] = "Proteger esta aplicación",
        ["tray.protectAppAdded"] = "Ahora se protege {0}.",
        ["tray.protectAppDone"] = "{0} está protegida",
        ["tray.protectAppNamed"] = "Proteger esta aplicación ({0})",
        ["tray.protectAppRemoved"] = "Se dejó de proteger {0}.",
        ["tray.redact"] = "Censurar un documento…",
        ["tray.syncCompany"] = "Sincronizar ahora la configuración de la empresa",
        ["tray.unprotectAppNamed"] = "Dejar de proteger esta aplicación ({0})",
    };
}
