/*
 * Supplies the Spanish entries of the Loc string tables through one private method that maps
 * dotted keys to display text. The keys are grouped by prefix, such as ui., nav., home., setup.
 * and s. The map is a new Dictionary<string, string> on every call, so a caller that edits it
 * changes only its own copy. Values with {0}, {1} or {2} are composite-format templates whose
 * arguments the caller supplies, and the rest are plain text. Lookups use the default string
 * comparer, which is ordinal and case-sensitive. A key must therefore match its spelling here
 * exactly, including hyphenated parts like 13-15Text.
 */
using System.Collections.Generic;

namespace BravoVel.Desktop.Services;

/// <summary>
/// Spanish text for the main window, tray menu, guided setup, settings pages
/// and shared labels, keyed by dotted string keys.
/// </summary>
public static partial class Loc
{
    /// <summary>
    /// Fills the map with indexer assignments rather than Add, so if a key were written twice the
    /// later value would silently replace the earlier one instead of throwing. Placeholder numbers
    /// must match the arguments passed: formatting "Paso {0} de {1}" with 3 and 14 gives "Paso 3 de
    /// 14", and "Descargando… {0} %" with 40 gives "Descargando… 40 %", where the percent sign is
    /// literal. In s.ai.consent, the escaped \\ gives one backslash in the folder path and \n\n
    /// gives a blank line before the question. %LOCALAPPDATA% is stored exactly as written.
    /// </summary>
    private static Dictionary<string, string> Es() => new()
    {
        // Shared
        ["ui.on"] = "Activado",
        ["ui.off"] = "Desactivado",
        ["ui.byOrg"] = "Definido por tu organización",
        ["ui.dismiss"] = "Cerrar",
        ["ui.lockedTitle"] = "La configuración está bloqueada",

        // Tray
        ["tray.setup"] = "Configurar BravoVel…",

        // Alerts
        ["alert.whyMatters"] = "Por qué importa",
        ["alert.whatToDo"] = "Qué hacer",
        ["alert.alwaysMaskOn"] = "Enmascarar siempre está activado: elige Enmascarar y enviar o Enmascarar y editar (Configuración › Protección).",

        // Main window — navigation
        ["nav.home"] = "Inicio",
        ["nav.protection"] = "Protección",
        ["nav.apps"] = "Aplicaciones",
        ["nav.rules"] = "Detección y reglas",
        ["nav.alerts"] = "Avisos y aspecto",
        ["nav.clipboard"] = "Portapapeles y sincronización",
        ["nav.devices"] = "Dispositivos",
        ["nav.family"] = "Protección familiar",
        ["nav.company"] = "Empresa",
        ["nav.privacy"] = "Privacidad y datos",
        ["nav.help"] = "Ayuda e información",
        ["nav.search"] = "Buscar una opción",
        ["nav.name"] = "Secciones de la configuración",
        ["nav.results"] = "Resultados para «{0}»",
        ["nav.noResults"] = "Ninguna opción coincide. Prueba con otra palabra, como portapapeles, USB o idioma.",

        // Main window — page lines
        ["page.protection"] = "Cuándo interviene BravoVel y con qué rigor.",
        ["page.apps"] = "Las aplicaciones que BravoVel vigila cuando pegas o envías.",
        ["page.rules"] = "Qué se considera sensible: tipos de datos, paquetes de reglas y tus propios términos.",
        ["page.alerts"] = "Cómo se ve BravoVel y cómo muestra que te protege.",
        ["page.clipboard"] = "Comprobaciones del portapapeles y sincronización con tu teléfono.",
        ["page.devices"] = "Archivos copiados a unidades USB y documentos que imprimes.",
        ["page.company"] = "La consola de equipo de BravoVel de tu empresa.",
        ["page.privacy"] = "Acceso a la red, la comprobación de filtraciones y los datos que BravoVel guarda en este PC.",

        // Home
        ["home.state.on"] = "Protegiendo",
        ["home.state.paused"] = "En pausa",
        ["home.state.off"] = "Protección desactivada",
        ["home.heroOn"] = "Estás protegido",
        ["home.heroPaused"] = "La protección está en pausa",
        ["home.heroOff"] = "La protección está desactivada",
        ["home.heroPausedText"] = "Lo que pegas y envías no se comprueba hasta que la reanudes.",
        ["home.heroOffText"] = "No se comprueba nada. Activa la protección para estar seguro.",
        ["home.coverApps"] = "Comprobando {0} aplicaciones",
        ["home.coverEvery"] = "Comprobando todas las aplicaciones",
        ["home.levelLine"] = "Protección {0}",
        ["home.protection"] = "Protección",
        ["home.badgeFamily"] = "Protección familiar: {0}",
        ["home.badgeOffline"] = "Funciones en línea desactivadas",
        ["home.badgeOnline"] = "Funciones en línea activadas",
        ["home.fixes"] = "Recomendado",
        ["home.allGood"] = "Todo está en orden",
        ["home.allGoodText"] = "No hace falta hacer nada.",
        ["home.fix.off"] = "La protección está desactivada",
        ["home.fix.offText"] = "Lo que pegas y envías no se comprueba.",
        ["home.fix.turnOn"] = "Activar",
        ["home.fix.paused"] = "La protección está en pausa",
        ["home.fix.pausedText"] = "Reanúdala para volver a comprobar lo que pegas y envías.",
        ["home.fix.setup"] = "Termina de configurar BravoVel",
        ["home.fix.setupText"] = "Dos minutos: aplicaciones, nivel de protección, navegador y teléfono.",
        ["home.fix.setupGo"] = "Continuar",
        ["home.fix.start"] = "BravoVel no se inicia con Windows",
        ["home.fix.startText"] = "Tras un reinicio no estás protegido hasta que lo abras.",
        ["home.fix.company"] = "Problema de sincronización con la empresa",
        ["home.fix.pin"] = "La protección familiar no tiene PIN parental",
        ["home.fix.pinText"] = "Un menor podría desactivarla.",
        ["home.fix.pinGo"] = "Definir un PIN",
        ["home.fix.extension"] = "Añade la extensión del navegador",
        ["home.fix.extensionText"] = "Protege los chats de IA y los sitios web en tu navegador.",
        ["home.fix.extensionGo"] = "Obtener la extensión",
        ["home.browsers"] = "Extensión del navegador",
        ["home.appCovers"] = "Mientras tanto, esta aplicación lo comprueba.",
        ["home.extOff"] = "Desactivada",
        ["home.shortcuts"] = "Accesos directos",
        ["home.history"] = "Historial",
        ["home.historyText"] = "Avisos y lo que elegiste",
        ["home.redact"] = "Censurar un documento",
        ["home.redactText"] = "Enmascara datos sensibles en un archivo Word, PDF o de texto",
        ["home.pairText"] = "Sincroniza el portapapeles con BravoVel Keyboard",
        ["home.setup"] = "Volver a ejecutar la configuración",
        ["home.setupText"] = "Recorre la configuración guiada",

        // Protection level
        ["level.relaxed"] = "Relajado",
        ["level.relaxedText"] = "Solo avisa de datos de alto riesgo: números de tarjeta y de cuenta, contraseñas, claves e identificaciones.",
        ["level.balanced"] = "Equilibrado",
        ["level.balancedText"] = "También datos personales como teléfonos, direcciones y correos en un contexto sensible.",
        ["level.strict"] = "Estricto",
        ["level.strictText"] = "Todo lo que BravoVel puede encontrar, incluso detalles de bajo riesgo. Ideal para sectores regulados.",
        ["level.critical"] = "Solo críticos",
        ["level.criticalText"] = "Solo avisa de los datos más peligrosos, como claves privadas y contraseñas.",

        // Industries
        ["industry.healthcare"] = "Sanidad",
        ["industry.finance"] = "Finanzas y banca",
        ["industry.legal"] = "Legal",
        ["industry.government"] = "Administración pública",
        ["industry.education"] = "Educación",
        ["industry.tech"] = "Tecnología",
        ["industry.retail"] = "Comercio",
        ["industry.other"] = "Otro",

        // Theme options
        ["theme.system"] = "Sistema",
        ["theme.light"] = "Claro",
        ["theme.dark"] = "Oscuro",
        ["theme.systemText"] = "Sigue el modo de aplicaciones de Windows",
        ["theme.lightText"] = "Luminoso y nítido",
        ["theme.darkText"] = "Descansa la vista",

        ["setup.family.chooseAge"] = "Elige primero la edad del menor.",

        ["theme.highContrast"] = "El contraste alto está activado: BravoVel usa los colores de tu tema de contraste.",

        // Border accent colours
        ["color.green"] = "Verde",
        ["color.blue"] = "Azul",
        ["color.teal"] = "Verde azulado",
        ["color.purple"] = "Morado",
        ["color.red"] = "Rojo",
        ["color.orange"] = "Naranja",
        ["color.yellow"] = "Amarillo",
        ["color.pink"] = "Rosa",

        // The guided setup wizard
        ["setup.windowTitle"] = "Configurar BravoVel",
        ["setup.railCaption"] = "Configuración guiada",
        ["setup.progressName"] = "Pasos de la configuración",
        ["setup.stepOf"] = "Paso {0} de {1}",
        ["setup.current"] = "paso actual",
        ["setup.done"] = "hecho",
        ["setup.back"] = "Atrás",
        ["setup.skip"] = "Omitir",
        ["setup.next"] = "Siguiente",
        ["setup.getStarted"] = "Empezar",
        ["setup.finish"] = "Finalizar",
        ["setup.recommended"] = "Recomendado",

        ["setup.step.welcome"] = "Bienvenida",
        ["setup.step.startup"] = "Inicio y bandeja",
        ["setup.step.apps"] = "Aplicaciones",
        ["setup.step.audience"] = "Para quién es",
        ["setup.step.company"] = "Empresa",
        ["setup.step.industry"] = "Sector",
        ["setup.step.family"] = "Protección familiar",
        ["setup.step.protection"] = "Nivel de protección",
        ["setup.step.devices"] = "USB e impresión",
        ["setup.step.extras"] = "Extras",
        ["setup.step.browser"] = "Navegador",
        ["setup.step.phone"] = "Teléfono",
        ["setup.step.look"] = "Aspecto",
        ["setup.step.done"] = "Listo",

        // Welcome
        ["setup.welcome.title"] = "Te damos la bienvenida a BravoVel",
        ["setup.welcome.subtitle"] = "BravoVel comprueba lo que pegas o envías a asistentes de IA y aplicaciones de chat, y enmascara secretos y datos personales antes de que salgan de tu PC.",
        ["setup.welcome.language"] = "Idioma",
        ["setup.welcome.languageHint"] = "Para las ventanas y los avisos de BravoVel",
        ["setup.welcome.privacyHeader"] = "Tu privacidad",
        ["setup.welcome.local"] = "Todo se ejecuta en este PC",
        ["setup.welcome.localText"] = "BravoVel lee lo que pegas o envías solo para comprobarlo. Tu texto nunca se guarda ni se envía a ningún sitio.",
        ["setup.welcome.offline"] = "Las funciones en línea están desactivadas",
        ["setup.welcome.offlineText"] = "BravoVel no se conecta a internet salvo que actives una función en línea, como buscar actualizaciones.",
        ["setup.welcome.control"] = "Tú decides",
        ["setup.welcome.controlText"] = "Cuando aparece algo sensible, eliges: Enmascarar y enviar, Enmascarar y editar, No es sensible o Enviar de todos modos.",
        ["setup.welcome.agree"] = "Al seleccionar Empezar, aceptas los",

        // Startup & tray
        ["setup.startup.title"] = "Iniciar con Windows",
        ["setup.startup.subtitle"] = "BravoVel funciona discretamente en el área de notificación. Elige cómo se inicia y cómo muestra que te protege.",
        ["setup.startup.start"] = "Iniciar con Windows",
        ["setup.startup.startText"] = "La protección está activa desde que inicias sesión.",
        ["setup.startup.pill"] = "Insignia de estado",
        ["setup.startup.pillText"] = "Una pequeña insignia en el escritorio muestra Protegiendo o Desactivado. Arrástrala donde quieras.",
        ["setup.startup.border"] = "Borde de color",
        ["setup.startup.borderText"] = "Un borde fino alrededor de las aplicaciones protegidas: un color mientras protege y otro cuando no.",
        ["setup.startup.trayTitle"] = "BravoVel está junto al reloj",
        ["setup.startup.trayText"] = "Selecciona el escudo para la configuración y el historial; haz clic derecho para pausar o proteger la aplicación que usas.",

        // Apps
        ["setup.apps.title"] = "Aplicaciones que proteger",
        ["setup.apps.subtitle"] = "BravoVel comprueba el texto que pegas o envías en estas aplicaciones. Ha encontrado {0} en este PC.",
        ["setup.apps.found"] = "Encontradas en este PC ({0})",
        ["setup.apps.kind.ai"] = "Asistente de IA o editor de código con IA",
        ["setup.apps.kind.office"] = "Aplicación de Office",
        ["setup.apps.kind.chat"] = "Chat, reuniones o notas",
        ["setup.apps.noneTitle"] = "No se encontraron aplicaciones de IA ni de chat",
        ["setup.apps.noneText"] = "Puedes añadir cualquier aplicación más tarde en Configuración › Aplicaciones.",
        ["setup.apps.moreHeader"] = "Más protección",
        ["setup.apps.alsoListed"] = "Otras {0} aplicaciones habituales (como Slack, Zoom y Notion) siguen en la lista por si las instalas más adelante.",
        ["settings.everyApp.title"] = "Proteger todas las aplicaciones",
        ["settings.everyApp.text"] = "Comprueba lo que pegas en todas las aplicaciones, salvo terminales, editores de código y gestores de contraseñas que excluyas.",

        // Audience
        ["setup.audience.title"] = "¿Para quién es BravoVel?",
        ["setup.audience.subtitle"] = "Te sugeriremos la protección adecuada. Puedes cambiarlo todo más tarde.",
        ["setup.audience.personal"] = "Personal",
        ["setup.audience.personalText"] = "Tu propio PC: protege tus cuentas, tarjetas y datos personales.",
        ["setup.audience.work"] = "Trabajo",
        ["setup.audience.workText"] = "Un PC que usas para trabajar: vincula tu empresa y elige tu sector.",
        ["setup.audience.family"] = "Familia",
        ["setup.audience.familyText"] = "Un menor usa este PC: aplicaciones de IA adecuadas a su edad, protegidas con un PIN parental.",
        ["setup.audience.hint"] = "¿No estás seguro? Elige Personal.",

        // Company
        ["setup.company.title"] = "Vincula tu empresa",
        ["setup.company.subtitle"] = "Si tu empresa usa la consola de equipo de BravoVel, introduce el ID de empresa que te dé tu equipo de TI. Tu empresa gestionará entonces la protección de este PC.",
        ["setup.company.idTitle"] = "ID de empresa",
        ["setup.company.idText"] = "Tiene este formato: VG-XXXX-XXXX-XXXX.",
        ["setup.company.linkedText"] = "La configuración de tu empresa se aplica ahora en este PC.",
        ["setup.company.failed"] = "No se pudo vincular",
        ["setup.company.noId"] = "No tengo uno",

        // Industry
        ["setup.industry.title"] = "Tu sector",
        ["setup.industry.subtitle"] = "BravoVel activa las comprobaciones que importan en tu trabajo.",
        ["setup.industry.allPacks"] = "todos los paquetes de reglas",
        ["setup.industry.hint"] = "Esto define el nivel de protección y los paquetes de reglas. Ajústalos después en Configuración › Detección y reglas.",

        // Family
        ["setup.family.title"] = "Protección familiar",
        ["setup.family.subtitle"] = "Mantiene aplicaciones de IA como Claude, ChatGPT y Copilot adecuadas a la edad y ofrece ayuda con tacto en temas difíciles. Un PIN parental protege esta configuración.",
        ["setup.family.band.u13"] = "Menos de 13",
        ["setup.family.band.u13Text"] = "El nivel más estricto, para niños pequeños.",
        ["setup.family.band.13-15"] = "De 13 a 15",
        ["setup.family.band.13-15Text"] = "Para adolescentes jóvenes: bloquea temas para adultos como contenido sexual, drogas y apuestas.",
        ["setup.family.band.16-17"] = "De 16 a 17",
        ["setup.family.band.16-17Text"] = "Para adolescentes mayores: bloquea los temas más dañinos y deja más margen para preguntas.",
        ["setup.family.pinHeader"] = "PIN parental",
        ["setup.family.pinTitle"] = "Elige un PIN parental",
        ["setup.family.pinText"] = "De 4 a 12 dígitos. Lo necesitarás para cambiar o pausar la protección familiar.",
        ["setup.family.curPinText"] = "Necesario para cambiar la protección familiar.",
        ["setup.family.confirm"] = "Confirmar PIN",
        ["setup.family.mismatch"] = "Los PIN no coinciden.",

        // Protection level
        ["setup.protection.title"] = "Nivel de protección",
        ["setup.protection.subtitle"] = "¿Con qué sensibilidad debe actuar BravoVel? Puedes cambiarlo cuando quieras.",
        ["setup.protection.alwaysMask"] = "Enmascarar siempre",
        ["setup.protection.alwaysMaskText"] = "Los avisos solo ofrecen Enmascarar y enviar, Enmascarar y editar y Editar, sin Enviar de todos modos ni No es sensible.",

        // Devices
        ["setup.devices.title"] = "Unidades USB e impresión",
        ["setup.devices.subtitle"] = "Opcional en PC de trabajo: vigila los archivos con datos sensibles que se copian a una unidad USB o se imprimen.",
        ["setup.devices.usb"] = "Unidades USB",
        ["setup.devices.usbText"] = "Archivos Word, Excel, PowerPoint, PDF y de texto copiados a unidades extraíbles.",
        ["setup.devices.print"] = "Impresión",
        ["setup.devices.printText"] = "Documentos impresos desde aplicaciones protegidas.",
        ["setup.devices.modesTitle"] = "Supervisar, Avisar o Bloquear",
        ["setup.devices.modesText"] = "Supervisar lo anota en el historial, Avisar muestra un aviso y Bloquear elimina el archivo copiado o cancela la impresión.",

        // Extras
        ["setup.extras.title"] = "Extras opcionales",
        ["setup.extras.subtitle"] = "Activa solo lo que necesites. Cada uno te pregunta antes de hacer nada.",
        ["setup.extras.hint"] = "Puedes cambiarlos cuando quieras en Configuración.",

        // Browser
        ["setup.browser.title"] = "Extensión del navegador",
        ["setup.browser.subtitle"] = "La extensión de BravoVel protege los chats de IA y los sitios web en tu navegador. La aplicación y la extensión trabajan juntas y comparten tu configuración.",
        ["setup.browser.connected"] = "Conectada · vista {0}",
        ["setup.browser.off"] = "Instalada, pero desactivada.",
        ["setup.browser.stale"] = "Sin señal desde hace {0}.",
        ["setup.browser.notYet"] = "Aún no está conectada.",
        ["setup.browser.ok"] = "Conectada",
        ["setup.browser.get"] = "Obtener la extensión",
        ["setup.browser.getFor"] = "Obtener la extensión para {0}",
        ["setup.browser.withoutHeader"] = "Sin la extensión",
        ["setup.browser.hint"] = "Una vez instalada, la extensión se conecta sola a esta aplicación en menos de un minuto.",
        ["settings.coverBrowsers.title"] = "Cubrir navegadores sin la extensión",
        ["settings.coverBrowsers.text"] = "Donde la extensión está desactivada o no existe, esta aplicación comprueba las páginas de chat de IA (Intro y pegar) y lo que pegas en las demás.",

        // Phone
        ["setup.phone.title"] = "Sincronizar el portapapeles con el teléfono",
        ["setup.phone.subtitle"] = "Copia en el teléfono y pega en el PC, y al revés. Funciona con BravoVel Keyboard para Android.",
        ["setup.phone.pair"] = "Emparejar un teléfono",
        ["setup.phone.pairText"] = "Escanea un código con BravoVel Keyboard para emparejarlo.",
        ["setup.phone.privateTitle"] = "Privado desde el diseño",
        ["setup.phone.privateText"] = "La sincronización se queda en tu red local y está cifrada de extremo a extremo. Nada pasa por internet.",

        // Look
        ["setup.look.title"] = "Aspecto",
        ["setup.look.subtitle"] = "Elige cómo se ven las ventanas de BravoVel.",
        ["setup.look.borderHeader"] = "Colores del borde",
        ["setup.look.protectText"] = "Alrededor de las aplicaciones protegidas mientras BravoVel protege.",
        ["setup.look.alertText"] = "Alrededor de las aplicaciones protegidas con la protección desactivada o en pausa.",

        // Done
        ["setup.done.title"] = "Todo listo",
        ["setup.done.subtitle"] = "BravoVel te protege desde el área de notificación.",
        ["setup.done.apps"] = "{0} aplicaciones",
        ["setup.done.everyApp"] = "Todas las aplicaciones",
        ["setup.done.tryTitle"] = "Pruébalo",
        ["setup.done.tryText"] = "Pega test@example.com en una de tus aplicaciones de IA y pulsa Intro: BravoVel te ofrece Enmascarar y enviar.",
        ["setup.done.openSettings"] = "Abrir la configuración",

        // Settings › Protection
        ["s.protection.general"] = "General",
        ["s.protection.masterText"] = "Comprueba lo que pegas y envías en las aplicaciones protegidas.",
        ["s.protection.level"] = "Nivel de protección",
        ["s.protection.levelTitle"] = "Nivel de protección",
        ["s.protection.checks"] = "Cuándo comprobar",
        ["s.protection.enter"] = "Comprobar antes de enviar",
        ["s.protection.enterText"] = "Lee lo que escribiste al pulsar Intro en un chat o una aplicación de IA (Mayús+Intro nunca se intercepta).",
        ["s.ai.title"] = "Detección mejorada con IA",
        ["s.ai.setupText"] = "Un modelo en el dispositivo también encuentra nombres, direcciones y datos de salud (descarga de {0} MB).",
        ["s.ai.use"] = "Usar la detección mejorada con IA",
        ["s.ai.text"] = "Un modelo en el dispositivo también detecta nombres, direcciones, organizaciones y datos de salud. Solo se ejecuta en este PC.",
        ["s.ai.threshold"] = "Confianza de la IA",
        ["s.ai.thresholdText"] = "Cuanto más alta, menos hallazgos de IA, pero más seguros.",
        ["s.ai.offByOrg"] = "Desactivada por tu organización.",
        ["s.ai.onByOrg"] = "Activada por tu organización.",
        ["s.ai.onPc"] = "El modelo {0} está en este PC ({1} MB).",
        ["s.ai.notDownloaded"] = "El modelo aún no se ha descargado.",
        ["s.ai.consent"] = "BravoVel descargará el modelo de IA {0} ({1} MB) desde {2}. La descarga no contiene información sobre ti. Los archivos se comprueban con una huella SHA-256 integrada en BravoVel y se guardan en %LOCALAPPDATA%\\BravoVel\\models. Tu texto se analiza solo en este PC.\n\n¿Descargar ahora?",
        ["s.ai.downloading"] = "Descargando… {0} %",
        ["s.ai.installed"] = "Modelo {0} instalado.",
        ["s.ai.failed"] = "No se pudo descargar el modelo de IA: {0}",

        // Settings › Apps
        ["s.apps.protected"] = "Aplicaciones protegidas",
        ["s.apps.listText"] = "Lo que pegas y envías se comprueba en estas aplicaciones. Quita una con ×.",
        ["s.apps.addPlaceholder"] = "Nombre del proceso, p. ej. slack",
        ["s.apps.addNamed"] = "Proteger {0}",
        ["s.apps.removeNamed"] = "Dejar de proteger {0}",
        ["s.apps.added"] = "Ahora se protege {0}.",
        ["s.apps.found"] = "Encontradas en este PC",
        ["s.apps.foundText"] = "Aplicaciones de IA y de chat instaladas que aún no están protegidas.",
        ["s.apps.more"] = "Más aplicaciones",
        ["s.apps.exclusions"] = "No comprobar nunca estas aplicaciones (separadas por comas)",
        ["s.apps.documents"] = "Editores de documentos",
        ["s.apps.documentsText"] = "Solo se comprueba lo que pegas: Intro crea una línea nueva. Los paneles de Copilot dentro de ellos siempre se comprueban.",
        ["s.apps.pickHint"] = "Selecciona una o varias aplicaciones abiertas ahora.",

        // Settings › Rules
        ["s.rules.categories"] = "Tipos de datos sensibles",
        ["s.rules.categoriesText"] = "Lo que busca BravoVel.",
        ["s.rules.packs"] = "Paquetes de reglas",
        ["s.rules.packsText"] = "Comprobaciones adicionales para sectores y países concretos.",
        ["s.rules.industry"] = "Ajuste por sector",
        ["s.rules.industryText"] = "Define el nivel de protección y los paquetes de reglas de tu sector.",
        ["s.rules.industryApplied"] = "Aplicado {0}: protección {1} y sus paquetes de reglas.",
        ["s.rules.yours"] = "Tus propios términos",
        ["s.rules.termsPlaceholder"] = "Uno por línea, p. ej. Proyecto Halcón",
        ["s.rules.more"] = "Más",
        ["s.rules.git"] = "Comprobar commits de git",
        ["s.rules.shared"] = "Compartido con la extensión del navegador",

        // Settings › Alerts & Look
        ["s.alerts.look"] = "Apariencia",
        ["s.alerts.theme"] = "Tema",
        ["s.alerts.themeText"] = "Claro, oscuro o el mismo que Windows.",
        ["s.alerts.languageText"] = "Para las ventanas, los avisos y el menú de la bandeja de BravoVel.",
        ["s.alerts.onScreen"] = "En pantalla",
        ["s.alerts.quiet"] = "Silencios",
        ["s.alerts.snoozed"] = "{0} comprobaciones pospuestas, {1} aplicaciones o sitios en pausa",
        ["s.alerts.snoozedText"] = "Pospuestas desde el menú contextual de un aviso; las pausas terminan solas.",
        ["s.alerts.clear"] = "Borrar pospuestas",
        ["s.alerts.cleared"] = "Comprobaciones pospuestas borradas.",

        // Settings › Clipboard & Phone
        ["s.clip.checks"] = "Comprobaciones",
        ["s.clip.guard"] = "Guardián del portapapeles",
        ["s.clip.guardText"] = "Avisa de comandos y enlaces maliciosos copiados de sitios web (ClickFix) y de textos de fraude en pagos.",
        ["s.clip.images"] = "Leer el texto de las imágenes pegadas",
        ["s.clip.imagesText"] = "Encuentra texto sensible en capturas de pantalla antes de pegarlas (OCR de Windows, en este PC).",
        ["s.clip.phone"] = "Teléfono",
        ["s.clip.sync"] = "Sincronizar el portapapeles con mi teléfono",
        ["s.clip.syncText"] = "El texto que copias se comparte con los teléfonos emparejados; lo sensible se retiene para que lo revises.",

        // Settings › Devices
        ["s.devices.blocked"] = "Cancelar siempre la impresión desde",
        ["s.devices.blockedText"] = "En el modo Bloquear se cancelan los trabajos de impresión de estas aplicaciones (separadas por comas).",
        ["s.devices.blockedByOrg"] = "También bloqueadas por tu organización: {0}",

        // Settings › Family
        ["s.family.settings"] = "Configuración",
        ["s.family.ageText"] = "Desactivada o la edad del menor que usa este PC.",
        ["s.family.pinText"] = "Necesario para cambiar, desbloquear o desactivar la protección familiar.",
        ["s.family.changePin"] = "PIN nuevo",
        ["s.family.changePinText"] = "Opcional: introduce un PIN nuevo para cambiarlo.",
        ["s.family.save"] = "Guardar",
        ["s.family.unavailable"] = "La protección familiar no está disponible.",

        // Settings › Company
        ["s.company.message"] = "Mensaje de tu administrador",
        ["s.company.syncText"] = "La configuración se actualiza automáticamente.",
        ["s.company.lock"] = "Bloqueo de la configuración",
        ["s.company.notLocked"] = "Sin bloquear",
        ["s.company.unlink"] = "Desvincular este PC",
        ["s.company.unlinkText"] = "Tu configuración actual se mantiene; la empresa deja de gestionarla.",

        // Settings › Privacy
        ["s.privacy.network"] = "Red",
        ["s.privacy.online"] = "Funciones en línea",
        ["s.privacy.onlineText"] = "Permite buscar actualizaciones, la comprobación de filtraciones y la descarga del modelo de IA. Desactivadas: BravoVel no se conecta a internet.",
        ["s.privacy.hibp"] = "Comprobación de filtraciones",
        ["s.privacy.hibpCheck"] = "Comprobar una contraseña",
        ["s.privacy.data"] = "Tus datos",
        ["s.privacy.historyText"] = "Avisos, decisiones y recuentos guardados en este PC",
        ["s.privacy.opsText"] = "Lo que hizo BravoVel, para resolver problemas",
        ["s.privacy.folder"] = "Abrir la carpeta de datos",

        // Settings › Help
        ["s.help.app"] = "BravoVel",
        ["s.help.links"] = "Enlaces",
    };
}
