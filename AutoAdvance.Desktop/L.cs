/*
 * Keeps every user-facing text in one table and hands it out by key in whichever of French,
 * English or Spanish was last applied, with French until the first Apply. During type
 * initialization the rows become three dictionaries with the same key set. Apply records the
 * chosen language in the shared static Language and copies that language's texts into the WPF
 * application resources. T and F read the dictionary for Language, Error and EditError turn an
 * exception into a readable line through the same lookup, and TemplateName and SlotLabel choose
 * between a table text and a name stored in the template.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

/// <summary>
/// The program's texts in French, English and Spanish. Each row holds a key and its three texts;
/// T and F read the language last applied. Built-in templates carry French names, which are the
/// "fr" texts of their Template.* and Slot.* rows.
/// </summary>
internal static class L
{
    /// <summary>
    /// Static initializers run in the order they are written, so this array must stay above
    /// Resources; moved below it, Texts would still be null while the dictionaries are built. Each
    /// key must be unique, compared case-sensitively: ToDictionary throws on a duplicate during
    /// type initialization, so the first use of L fails with a TypeInitializationException. A new
    /// text needs one row holding all three languages. Rows with {0}, {1}… placeholders are meant
    /// for F. The filter rows are file-dialog "description|pattern" pairs, so only the descriptions
    /// differ between languages. Template.* and Slot.* keys are formed from template and slot ids.
    /// </summary>
    static readonly (string Key, string Fr, string En, string Es)[] Texts =
    [
        ("About", "À propos", "About", "Acerca de"),
        ("AboutSummary", "Capture de radiographies dentaires qui passe seule à la position suivante.", "Dental X-ray capture that moves on to the next position by itself.", "Captura de radiografías dentales que pasa sola a la posición siguiente."),
        ("AboutLimits", "Images jusqu'à 200 Mo et 120 mégapixels, une seule page par fichier. Les originaux ne sont jamais modifiés : les réglages d'image sont enregistrés à part.", "Images up to 200 MB and 120 megapixels, one page per file. Originals are never changed: image adjustments are stored separately.", "Imágenes de hasta 200 MB y 120 megapíxeles, una sola página por archivo. Los originales nunca se modifican: los ajustes de imagen se guardan aparte."),
        ("ContactSupport", "Contacter le support", "Contact support", "Contactar con soporte"),
        ("ContactEmail", "Adresse e-mail du support", "Support email address", "Correo electrónico de soporte"),
        ("DonationSupport", "Si AutoAdvance vous est utile, écrivez à cette adresse pour soutenir son développement.", "If AutoAdvance is useful to you, write to this address to support its development.", "Si AutoAdvance le resulta útil, escriba a esta dirección para apoyar su desarrollo."),
        ("CopyEmail", "Copier l'adresse", "Copy address", "Copiar dirección"),
        ("EmailCopied", "Adresse copiée.", "Address copied.", "Dirección copiada."),
        ("TechnicalInfo", "Informations techniques", "Technical information", "Información técnica"),
        ("ClosePreview", "Fermer", "Close", "Cerrar"),
        ("Yes", "Oui", "Yes", "Sí"),
        ("No", "Non", "No", "No"),
        ("OK", "OK", "OK", "Aceptar"),
        ("Confirm", "Confirmer", "Confirm", "Confirmar"),
        ("Quit", "Quitter", "Quit", "Salir"),
        ("ClosePrompt", "Ce lot contient des images. Quitter AutoAdvance ?", "This batch contains images. Quit AutoAdvance?", "Este lote contiene imágenes. ¿Salir de AutoAdvance?"),
        ("CloseCapture", "Arrêt de la capture en cours ; fermez ensuite la fenêtre.", "Stopping the capture; close the window afterwards.", "Deteniendo la captura; cierre la ventana después."),

        // Capture window
        ("Preferences", "Préférences", "Preferences", "Preferencias"),
        ("Manage", "Gérer les gabarits", "Manage templates", "Gestionar plantillas"),
        ("Config", "Configuration", "Configuration", "Configuración"),
        ("Import", "Importer", "Import", "Importar"),
        ("ImportDone", "Import terminé.", "Import finished.", "Importación terminada."),
        ("TestImages", "Choisir des images", "Choose images", "Elegir imágenes"),
        ("ImagesFilter", "Images (*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg)|*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg|Tous les fichiers (*.*)|*.*", "Images (*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg)|*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg|All files (*.*)|*.*", "Imágenes (*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg)|*.tif;*.tiff;*.png;*.bmp;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*"),
        ("ExportFolder", "Choisir le dossier d'export", "Choose the export folder", "Elegir la carpeta de exportación"),
        ("Exported", "Lot exporté et vérifié.", "Batch exported and verified.", "Lote exportado y verificado."),
        ("NewBatch", "Nouveau lot", "New batch", "Nuevo lote"),
        ("NewPrompt", "Commencer un nouveau lot ? Le lot actuel sera fermé.", "Start a new batch? The current batch will be closed.", "¿Empezar un lote nuevo? El lote actual se cerrará."),
        ("NewReady", "Nouveau lot prêt : choisissez un gabarit et une source.", "New batch ready: choose a template and a source.", "Lote nuevo listo: elija una plantilla y una fuente."),
        ("NewReadyShort", "Nouveau lot prêt.", "New batch ready.", "Lote nuevo listo."),
        ("RecoverTitle", "Récupérer un lot", "Recover a batch", "Recuperar un lote"),
        ("SessionFilter", "Lot AutoAdvance (session.json)|session.json", "AutoAdvance batch (session.json)|session.json", "Lote de AutoAdvance (session.json)|session.json"),
        ("Recovered", "Lot récupéré.", "Batch recovered.", "Lote recuperado."),
        ("RecoveredDelivery", "Lot récupéré ; il était en cours de transmission et reste en lecture seule.", "Batch recovered; it was being delivered and stays read-only.", "Lote recuperado; se estaba enviando y queda de solo lectura."),
        ("AdjustImage", "Ajuster l'image", "Adjust image", "Ajustar imagen"),
        ("Delete", "Supprimer", "Delete", "Eliminar"),
        ("Retake", "Reprendre", "Retake", "Repetir"),
        ("DeletePrompt", "Retirer l'image sélectionnée du lot ? L'original est conservé.", "Remove the selected image from the batch? The original is kept.", "¿Quitar la imagen seleccionada del lote? El original se conserva."),
        ("RetakePrompt", "Reprendre cette position ? L'image actuelle est retirée et la prochaine capture prend sa place.", "Retake this position? The current image is removed and the next capture takes its place.", "¿Repetir esta posición? La imagen actual se quita y la próxima captura ocupa su lugar."),
        ("LoadSequence", "Charger une séquence", "Load sequence", "Cargar secuencia"),
        ("GenerateImages", "Générer des images de test", "Generate test images", "Generar imágenes de prueba"),
        ("KillWorker", "Forcer l’arrêt du module de capture", "Force-stop capture worker", "Forzar la parada del módulo de captura"),
        ("KillPrompt", "Forcer l'arrêt du pilote de capture ? Les images déjà reçues sont conservées.", "Force the capture driver to stop? Images already received are kept.", "¿Forzar la detención del controlador de captura? Las imágenes ya recibidas se conservan."),
        ("Recovery", "Dépannage", "Recovery", "Recuperación"),
        ("Diagnostics", "Diagnostic", "Diagnostics", "Diagnóstico"),
        ("PreviewRefresh", "Actualiser les aperçus", "Refresh previews", "Actualizar vistas previas"),
        ("TemporaryStorage", "Stockage temporaire", "Temporary storage", "Almacenamiento temporal"),
        ("StorageInfo", "Les lots sont gardés un temps pour pouvoir être récupérés, puis supprimés automatiquement.", "Batches are kept for a while so they can be recovered, then deleted automatically.", "Los lotes se guardan un tiempo para poder recuperarlos y luego se eliminan automáticamente."),
        ("StorageCounts", "{0} copies de récupération, dont {1} protégées ; {2} octets libérables.", "{0} recovery copies, {1} protected; {2} bytes can be freed.", "{0} copias de recuperación, {1} protegidas; {2} bytes liberables."),
        ("RecoveryBusy", "Nettoyage en cours ; réessayez dans un instant.", "Cleanup in progress; try again shortly.", "Limpieza en curso; inténtelo de nuevo en un momento."),
        ("DeveloperTools", "Outils de développement", "Developer tools", "Herramientas de desarrollo"),
        ("MoveSwap", "Déplacer / échanger", "Move / swap", "Mover / intercambiar"),
        ("AppearanceDirect", "Apparence", "Appearance", "Apariencia"),
        ("UndoShort", "Annuler", "Undo", "Deshacer"),
        ("RedoShort", "Rétablir", "Redo", "Rehacer"),
        ("HistoryHelp", "Annuler et Rétablir reviennent sur les déplacements et les retouches.", "Undo and Redo step through moves and edits.", "Deshacer y Rehacer recorren los movimientos y las ediciones."),
        ("ActionUndone", "Action annulée", "Action undone", "Acción deshecha"),
        ("ActionRedone", "Action rétablie", "Action redone", "Acción rehecha"),
        ("MoveChoose", "Choisissez la position de destination.", "Choose the target position.", "Elija la posición de destino."),
        ("MoveHint", "Déposer ici pour déplacer", "Drop here to move", "Soltar aquí para mover"),
        ("SwapHint", "Déposer ici pour échanger", "Drop here to swap", "Soltar aquí para intercambiar"),
        ("MoveCompleted", "Image déplacée", "Image moved", "Imagen movida"),
        ("ImagesSwapped", "Images échangées", "Images swapped", "Imágenes intercambiadas"),
        ("MoveCancelled", "Déplacement annulé", "Move cancelled", "Movimiento cancelado"),
        ("Standalone", "Mode autonome", "Standalone", "Modo autónomo"),
        ("Connected", "Connecté au logiciel d'imagerie", "Connected to the imaging program", "Conectado al programa de imagen"),
        ("HostStopped", "Logiciel d'imagerie déconnecté : capture arrêtée.", "Imaging program disconnected: capture stopped.", "Programa de imagen desconectado: captura detenida."),
        ("EditReady", "Image prête à ajuster.", "Image ready to adjust.", "Imagen lista para ajustar."),
        ("EnhancementFit", "Ajuster à la fenêtre", "Fit to window", "Ajustar a la ventana"),
        ("ZoomMeaning", "Affichage de {0} × {1} px pour un original de {2} × {3} px", "Showing {0} × {1} px of a {2} × {3} px original", "Vista de {0} × {1} px de un original de {2} × {3} px"),

        // Positions, previews and counts
        ("Next", "Suivante", "Next", "Siguiente"),
        ("Empty", "Vide", "Empty", "Vacía"),
        ("Received", "Reçue", "Received", "Recibida"),
        ("SlotTip", "Position {0} : {1}, dents {2}", "Position {0}: {1}, teeth {2}", "Posición {0}: {1}, dientes {2}"),
        ("PositionPrefix", "Position ", "Position ", "Posición "),
        ("ExtraPrefix", "Hors gabarit ", "Extra ", "Extra "),
        ("OverflowCount", "Positions hors gabarit ({0})", "Extra positions ({0})", "Posiciones extra ({0})"),
        ("FreeBatch", "Capture libre : les images sont numérotées dans l'ordre de réception.", "Free capture: images are numbered in the order received.", "Captura libre: las imágenes se numeran por orden de llegada."),
        ("OldBatch", "Lot ancien sans gabarit : images dans l'ordre de réception.", "Older batch without a template: images in the order received.", "Lote antiguo sin plantilla: imágenes por orden de llegada."),
        ("ImageCount", "{0} images · prochaine position {1}", "{0} images · next position {1}", "{0} imágenes · siguiente posición {1}"),
        ("DeliveryOrder", "Ordre de transmission : {0}", "Delivery order: {0}", "Orden de envío: {0}"),
        ("SelectEmpty", "Aucune image sélectionnée", "No image selected", "Ninguna imagen seleccionada"),
        ("PreviewInfo", "Position {0} · {1} × {2} px · {3} · {4} bits", "Position {0} · {1} × {2} px · {3} · {4} bits", "Posición {0} · {1} × {2} px · {3} · {4} bits"),
        ("PreviewPending", "Aperçu en préparation…", "Preparing preview…", "Preparando vista previa…"),
        ("PreviewFailed", "Aperçu indisponible", "Preview unavailable", "Vista previa no disponible"),
        ("PreviewStalePending", "Aperçu ancien, mise à jour…", "Old preview, updating…", "Vista previa antigua, actualizando…"),
        ("PreviewStaleFailed", "Aperçu ancien, mise à jour impossible", "Old preview, update failed", "Vista previa antigua, actualización fallida"),

        // Sources and capture
        ("Simulation", "Simulation (sans scanner)", "Simulation (no scanner)", "Simulación (sin escáner)"),
        ("Searching", "Recherche des sources TWAIN…", "Searching for TWAIN sources…", "Buscando fuentes TWAIN…"),
        ("SearchingShort", "Recherche…", "Searching…", "Buscando…"),
        ("SimulationSelected", "Simulation : aucun scanner utilisé.", "Simulation: no scanner is used.", "Simulación: no se usa ningún escáner."),
        ("SourceVerified", "Source vérifiée ({0}, {1})", "Source verified ({0}, {1})", "Fuente verificada ({0}, {1})"),
        ("DiscoveryFailed", "Recherche des sources impossible.", "Source search failed.", "La búsqueda de fuentes falló."),
        ("SourceMissing", "Source introuvable : reconnectez le scanner ou relancez la recherche.", "Source not found: reconnect the scanner or search again.", "Fuente no encontrada: reconecte el escáner o busque de nuevo."),
        ("ChooseSource", "Choisissez une source.", "Choose a source.", "Elija una fuente."),
        ("Unverified", "Source non vérifiée : choisissez une source détectée.", "Source not verified: choose a detected source.", "Fuente no verificada: elija una fuente detectada."),
        ("Ready", "Prêt", "Ready", "Listo"),
        ("OtherCapture", "Une autre capture est en cours sur ce poste.", "Another capture is running on this computer.", "Otra captura está en curso en este equipo."),
        ("AlreadyCapture", "Une simulation est déjà en cours sur ce poste.", "A simulation is already running on this computer.", "Ya hay una simulación en curso en este equipo."),
        ("SequenceLoaded", "{0} images chargées pour la simulation.", "{0} images loaded for simulation.", "{0} imágenes cargadas para la simulación."),
        ("SyntheticLoaded", "{0} images de test générées pour la simulation.", "{0} test images generated for simulation.", "{0} imágenes de prueba generadas para la simulación."),
        ("SequenceEnd", "Fin de la séquence : plus d'image à simuler.", "End of sequence: no more images to simulate.", "Fin de la secuencia: no quedan imágenes que simular."),
        ("Simulating", "Simulation d'une capture…", "Simulating a capture…", "Simulando una captura…"),
        ("Capturing", "Capture en cours…", "Capturing…", "Capturando…"),
        ("Cancelled", "Capture annulée.", "Capture cancelled.", "Captura cancelada."),
        ("CaptureError", "Échec de la capture ; les images déjà reçues sont conservées.", "Capture failed; images already received are kept.", "La captura falló; se conservan las imágenes ya recibidas."),
        ("TemplateFullStopped", "Gabarit complet : capture arrêtée.", "Template complete: capture stopped.", "Plantilla completa: captura detenida."),
        ("SequenceComplete", "Séquence terminée.", "Sequence finished.", "Secuencia terminada."),
        ("Countdown", "Prochaine capture dans {0} s", "Next capture in {0} s", "Próxima captura en {0} s"),
        ("Stopped", "Capture arrêtée.", "Capture stopped.", "Captura detenida."),
        ("StopRequested", "Arrêt demandé…", "Stop requested…", "Detención solicitada…"),

        // Delivery to the imaging program
        ("DeliveryReady", "{0} images envoyées, en attente de confirmation.", "{0} images sent, waiting for confirmation.", "{0} imágenes enviadas, esperando confirmación."),
        ("DeliveryProgress", "{0}/{1} images confirmées par le logiciel d'imagerie", "{0}/{1} images confirmed by the imaging program", "{0}/{1} imágenes confirmadas por el programa de imagen"),
        ("DeliveryDisconnected", "Logiciel d'imagerie déconnecté : {0}/{1} images confirmées, {2} non confirmées.", "Imaging program disconnected: {0}/{1} images confirmed, {2} unconfirmed.", "Programa de imagen desconectado: {0}/{1} imágenes confirmadas, {2} sin confirmar."),
        ("DeliveryInterrupted", "Transmission interrompue : {0} images non confirmées ; le lot est conservé.", "Delivery interrupted: {0} images unconfirmed; the batch is kept.", "Envío interrumpido: {0} imágenes sin confirmar; el lote se conserva."),

        // Settings window
        ("ConfigTitle", "Configuration de la capture", "Capture settings", "Configuración de captura"),
        ("Save", "Enregistrer", "Save", "Guardar"),
        ("Architecture", "Architecture du pilote TWAIN", "TWAIN driver architecture", "Arquitectura del controlador TWAIN"),
        ("Dsm", "Gestionnaire de sources TWAIN (DSM)", "TWAIN source manager (DSM)", "Administrador de fuentes TWAIN (DSM)"),
        ("Preferred", "Source préférée", "Preferred source", "Fuente preferida"),
        ("Delay", "Délai avant la capture suivante (secondes)", "Delay before the next capture (seconds)", "Espera antes de la siguiente captura (segundos)"),
        ("Timeout", "Durée maximale d'une capture (secondes)", "Capture timeout (seconds)", "Tiempo máximo de una captura (segundos)"),
        ("ConfigContract", "Les réglages s'appliquent à la prochaine capture. L'enregistrement est refusé si le fichier a changé depuis l'ouverture de cette fenêtre.", "Settings apply to the next capture. Saving is refused if the file changed since this window opened.", "Los ajustes se aplican a la próxima captura. No se guarda si el archivo cambió desde que se abrió esta ventana."),
        ("Integer", "Délai et durée maximale : nombres entiers uniquement.", "Delay and timeout must be whole numbers.", "La espera y el tiempo máximo deben ser números enteros."),
        ("ConfigError", "Enregistrement impossible ({0}).", "Could not save ({0}).", "No se pudo guardar ({0})."),
        ("ConfigTransfer", "Configuration en lecture seule pendant la transmission du lot.", "Settings are read-only while the batch is delivered.", "Configuración de solo lectura durante el envío del lote."),
        ("ConfigBusy", "Configuration en lecture seule pendant une capture.", "Settings are read-only during a capture.", "Configuración de solo lectura durante una captura."),
        ("ConfigEditor", "Configuration en lecture seule tant qu'une image est en retouche.", "Settings are read-only while an image is being adjusted.", "Configuración de solo lectura mientras se ajusta una imagen."),
        ("ConfigDiscovery", "Configuration en lecture seule pendant la recherche des sources.", "Settings are read-only while sources are searched.", "Configuración de solo lectura mientras se buscan fuentes."),

        // Template editor
        ("EditorTitle", "Éditeur de gabarits", "Template editor", "Editor de plantillas"),
        ("Cancel", "Annuler", "Cancel", "Cancelar"),
        ("SaveClose", "Enregistrer et fermer", "Save and close", "Guardar y cerrar"),
        ("Discard", "Ne pas enregistrer", "Don't save", "No guardar"),
        ("UnsavedPrompt", "Enregistrer les modifications du gabarit ?", "Save the changes to the template?", "¿Guardar los cambios de la plantilla?"),
        ("Unsaved", "Modifications non enregistrées", "Unsaved changes", "Cambios sin guardar"),
        ("Saved", "Enregistré", "Saved", "Guardado"),
        ("New", "Nouveau", "New", "Nuevo"),
        ("Duplicate", "Dupliquer", "Duplicate", "Duplicar"),
        ("LoadJson", "Ouvrir un JSON", "Open JSON", "Abrir JSON"),
        ("ExportJson", "Exporter en JSON", "Export as JSON", "Exportar como JSON"),
        ("JsonFilter", "Gabarit JSON (*.json)|*.json", "JSON template (*.json)|*.json", "Plantilla JSON (*.json)|*.json"),
        ("MyTemplate", "Mon gabarit", "My template", "Mi plantilla"),
        ("CopySuffix", " (copie)", " (copy)", " (copia)"),
        ("Position", "Position", "Position", "Posición"),
        ("TemplateName", "Nom du gabarit", "Template name", "Nombre de la plantilla"),
        ("Positions", "Positions", "Positions", "Posiciones"),
        ("Label", "Libellé", "Label", "Etiqueta"),
        ("Teeth", "Dents (numéros FDI)", "Teeth (FDI numbers)", "Dientes (números FDI)"),
        ("Order", "Ordre de capture", "Capture order", "Orden de captura"),
        ("X", "X (depuis la gauche)", "X (from the left)", "X (desde la izquierda)"),
        ("Y", "Y (depuis le haut)", "Y (from the top)", "Y (desde arriba)"),
        ("Orientation", "Orientation", "Orientation", "Orientación"),
        ("portrait", "Portrait", "Portrait", "Vertical"),
        ("landscape", "Paysage", "Landscape", "Horizontal"),
        ("Apply", "Appliquer", "Apply", "Aplicar"),
        ("AddSlot", "Ajouter une position", "Add position", "Añadir posición"),
        ("DeleteSlot", "Supprimer la position", "Delete position", "Eliminar posición"),
        ("BuiltIn", "Gabarit intégré en lecture seule : dupliquez-le pour le modifier.", "Built-in template, read-only: duplicate it to edit.", "Plantilla integrada de solo lectura: duplíquela para editarla."),
        ("EditorHelp", "Faites glisser les cases pour les placer ; choisissez une position pour modifier ses champs.", "Drag the cards to place them; select a position to edit its fields.", "Arrastre las casillas para colocarlas; elija una posición para editar sus campos."),
        ("ToothChart", "Schéma dentaire", "Tooth chart", "Odontograma"),
        ("Permanent", "Dents permanentes", "Permanent teeth", "Dientes permanentes"),
        ("Deciduous", "Dents temporaires", "Primary teeth", "Dientes temporales"),
        ("ToothSides", "Droite du patient à gauche de l'écran", "Patient's right on the screen's left", "Derecha del paciente a la izquierda de la pantalla"),
        ("ToothNumber", "Dent {0}", "Tooth {0}", "Diente {0}"),
        ("SelectedTeeth", "Dents choisies : {0}", "Selected teeth: {0}", "Dientes elegidos: {0}"),
        ("InvalidTeethPending", "Champ Dents non valide : numéros FDI différents, séparés par des espaces.", "Teeth field not valid: distinct FDI numbers separated by spaces.", "Campo Dientes no válido: números FDI distintos separados por espacios."),

        // Image adjustment
        ("EditSizeLimit", "Image trop grande pour être ajustée.", "Image too large to adjust.", "Imagen demasiado grande para ajustarla."),
        ("EditInvalid", "Format de pixels non pris en charge pour l'ajustement.", "Pixel format not supported for adjustment.", "Formato de píxeles no admitido para el ajuste."),

        // Texts of the image adjustment, preferences and other windows
        ("Brightness", "Luminosité", "Brightness", "Brillo"),
        ("Contrast", "Contraste", "Contrast", "Contraste"),
        ("HistogramContrast", "Contraste d'histogramme", "Histogram contrast", "Contraste de histograma"),
        ("Sharpness", "Netteté", "Sharpness", "Nitidez"),
        ("RevertShort", "Rétablir l'original", "Revert to original", "Volver al original"),
        ("CompareOriginal", "Afficher l'original", "Show original", "Mostrar original"),
        ("SaveDefault", "Par défaut pour la source", "Default for this source", "Predeterminado de la fuente"),
        ("DiscardEdits", "Abandonner les réglages non enregistrés ?", "Discard the unsaved adjustments?", "¿Descartar los ajustes sin guardar?"),
        ("ValueInvalid", "Valeur invalide ou hors limites", "Invalid or out-of-range value", "Valor no válido o fuera de rango"),
        ("ZoomIn", "Zoom avant", "Zoom in", "Acercar"),
        ("ZoomOut", "Zoom arrière", "Zoom out", "Alejar"),
        ("Language", "Langue", "Language", "Idioma"),
        ("Theme", "Thème", "Theme", "Tema"),
        ("ThemeLight", "Clair", "Light", "Claro"),
        ("ThemeDark", "Sombre", "Dark", "Oscuro"),
        ("ThemeSystem", "Système", "System", "Sistema"),
        ("PreferencesRestart", "Les changements prennent effet au prochain démarrage.", "Changes take effect at the next start.", "Los cambios se aplican en el próximo inicio."),
        ("LanguageFr", "Français", "Français", "Français"),
        ("LanguageEn", "English", "English", "English"),
        ("LanguageEs", "Español", "Español", "Español"),
        ("Tools", "Outils", "Tools", "Herramientas"),
        ("RefreshSources", "Rechercher les sources", "Search sources", "Buscar fuentes"),
        ("OpenFolder", "Ouvrir le dossier du lot", "Open batch folder", "Abrir carpeta del lote"),
        ("Acquire", "Acquérir", "Acquire", "Adquirir"),
        ("Stop", "Arrêter", "Stop", "Detener"),
        ("AutoCapture", "Capture auto", "Auto capture", "Captura auto"),
        ("AutoStop", "Arrêt si complet", "Stop when full", "Parar al completar"),
        ("Done", "Terminer", "Done", "Terminar"),

        // Failures (Error, EditError)
        ("ErrorAccess", "Accès refusé au fichier ou au dossier.", "Access to the file or folder was denied.", "Acceso denegado al archivo o a la carpeta."),
        ("ErrorMissing", "Fichier ou dossier introuvable.", "File or folder not found.", "Archivo o carpeta no encontrados."),
        ("ErrorFile", "Fichier illisible, trop volumineux ou en cours d'utilisation.", "File unreadable, too large or in use.", "Archivo ilegible, demasiado grande o en uso."),
        ("ErrorData", "Fichier ou données non pris en charge.", "File or data not supported.", "Archivo o datos no admitidos."),
        ("ErrorState", "Action impossible pour le moment.", "This action is not possible right now.", "Esta acción no es posible ahora."),
        ("ErrorUnexpected", "Erreur inattendue ({0}).", "Unexpected error ({0}).", "Error inesperado ({0})."),
        ("EditNumber", "Nombre non valide : ordre et dents en entiers, X et Y avec un point décimal.", "Invalid number: whole numbers for order and teeth, a decimal point for X and Y.", "Número no válido: enteros para orden y dientes, punto decimal para X e Y."),
        ("EditTemplateInvalid", "Gabarit non valide : vérifiez l'ordre, les dents FDI et la place des cases ; une position au moins.", "Template not valid: check order, FDI teeth and card placement; at least one position.", "Plantilla no válida: revise el orden, los dientes FDI y la ubicación de las casillas; al menos una posición."),
        ("EditFile", "Fichier de gabarit inaccessible ; les modifications restent ouvertes.", "Template file not accessible; your changes stay open.", "Archivo de plantilla inaccesible; los cambios siguen abiertos."),

        // Built-in templates (DentalTemplates.cs)
        ("Template.builtin-bw4", "4 bitewings", "4 bitewings", "4 aletas de mordida"),
        ("Template.builtin-fmx18", "18 vues · bouche complète", "18 views · full mouth", "18 vistas · boca completa"),
        ("Template.builtin-free", "Capture libre", "Free capture", "Captura libre"),
        ("Template.builtin-bw2", "2 bitewings", "2 bitewings", "2 aletas de mordida"),
        ("Template.builtin-bw4-vertical", "4 bitewings verticaux", "4 vertical bitewings", "4 aletas de mordida verticales"),
        ("Slot.bw-r", "BW droite", "BW right", "BW derecha"),
        ("Slot.bw-l", "BW gauche", "BW left", "BW izquierda"),
        ("Slot.bw-r-premolar", "BW prémolaires D", "BW premolars R", "BW premolares D"),
        ("Slot.bw-r-molar", "BW molaires D", "BW molars R", "BW molares D"),
        ("Slot.bw-l-premolar", "BW prémolaires G", "BW premolars L", "BW premolares I"),
        ("Slot.bw-l-molar", "BW molaires G", "BW molars L", "BW molares I"),
        ("Slot.upper-0", "Sup. Molaires D", "Upper molars R", "Sup. molares D"),
        ("Slot.upper-1", "Sup. Prémolaires D", "Upper premolars R", "Sup. premolares D"),
        ("Slot.upper-2", "Sup. Canine D", "Upper canine R", "Sup. canino D"),
        ("Slot.upper-3", "Sup. Incisives", "Upper incisors", "Sup. incisivos"),
        ("Slot.upper-4", "Sup. Canine G", "Upper canine L", "Sup. canino I"),
        ("Slot.upper-5", "Sup. Prémolaires G", "Upper premolars L", "Sup. premolares I"),
        ("Slot.upper-6", "Sup. Molaires G", "Upper molars L", "Sup. molares I"),
        ("Slot.lower-0", "Inf. Molaires D", "Lower molars R", "Inf. molares D"),
        ("Slot.lower-1", "Inf. Prémolaires D", "Lower premolars R", "Inf. premolares D"),
        ("Slot.lower-2", "Inf. Canine D", "Lower canine R", "Inf. canino D"),
        ("Slot.lower-3", "Inf. Incisives", "Lower incisors", "Inf. incisivos"),
        ("Slot.lower-4", "Inf. Canine G", "Lower canine L", "Inf. canino I"),
        ("Slot.lower-5", "Inf. Prémolaires G", "Lower premolars L", "Inf. premolares I"),
        ("Slot.lower-6", "Inf. Molaires G", "Lower molars L", "Inf. molares I"),
    ];

    /// <summary>Language ("fr", "en", "es") to key to text.</summary>
    internal static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Resources { get; } = new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["fr"] = Texts.ToDictionary(t => t.Key, t => t.Fr),
        ["en"] = Texts.ToDictionary(t => t.Key, t => t.En),
        ["es"] = Texts.ToDictionary(t => t.Key, t => t.Es),
    };

    /// <summary>
    /// Shared by every call to T, F, Own, TemplateName and SlotLabel, which all index Resources
    /// with it. Only Apply can change it. The "fr" default means texts read before any Apply come
    /// out in French, for example T("Stop") gives "Arrêter". Because it is always used as a key of
    /// Resources, only "fr", "en" and "es" lead to a lookup that succeeds.
    /// </summary>
    internal static string Language { get; private set; } = "fr";

    /// <summary>
    /// Texts read from now on come in this language. The texts are also put into the application
    /// resources under their keys, so an element that looks its text up by key
    /// (SetResourceReference) changes in open windows too, as Theme's brushes do; the other texts
    /// change when their window next renders.
    /// </summary>
    internal static void Apply(string language)
    {
        // The argument must be one of the three keys of Resources. An unknown value such as "de"
        // makes the indexer on the next line throw KeyNotFoundException.
        Language = language;
        // Requires Application.Current to be non-null, that is, a WPF Application object must
        // exist; T and F have no such need. The indexer setter adds a key or replaces its value,
        // and elements bound with SetResourceReference pick up the replacement. All three
        // dictionaries are built from the same rows, so every language writes the same set of
        // keys. Switching from "es" to "en" therefore overwrites every Spanish text and leaves
        // none behind. For example, Application.Current.Resources["Stop"] becomes "Stop" after
        // Apply("en") and "Detener" after Apply("es").
        foreach (var (key, text) in Resources[language]) System.Windows.Application.Current.Resources[key] = text;
    }

    // A key without a text shows as itself, so a gap is visible on screen instead of ending the app.
    internal static string T(string key) => Resources[Language].TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// The placeholders are filled using the thread's current culture, not the language in
    /// Language. A number such as the byte count in StorageCounts is formatted the way the system
    /// is set up, whatever text language is chosen. For example, F("Countdown", 5) with "en" gives
    /// "Next capture in 5 s". For a missing key the format string is the key itself, so any
    /// arguments are ignored. Passing fewer arguments than the highest placeholder needs throws
    /// FormatException: F("SlotTip", 3, "BW right") fails because the text uses {2}.
    /// </summary>
    internal static string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>
    /// The text a user reads for a failure. A message this program wrote in the current language is
    /// shown as it is; any other is replaced by the text for its kind, because system messages can
    /// carry paths and are not in the user's language.
    /// </summary>
    internal static string Error(Exception error) => Own(error) ?? error switch
    {
        UnauthorizedAccessException => T("ErrorAccess"),
        FileNotFoundException or DirectoryNotFoundException => T("ErrorMissing"),
        IOException => T("ErrorFile"),
        InvalidDataException or FormatException or NotSupportedException or JsonException => T("ErrorData"),
        InvalidOperationException => T("ErrorState"),
        _ => F("ErrorUnexpected", error.GetType().Name)
    };

    /// <summary>
    /// The same for the template editor, where a bad number, a rule of the template or the file
    /// are the usual causes, and the draft always stays open.
    /// </summary>
    internal static string EditError(Exception error) => Own(error) ?? error switch
    {
        FormatException or OverflowException => T("EditNumber"),
        InvalidDataException or JsonException => T("EditTemplateInvalid"),
        IOException or UnauthorizedAccessException => T("EditFile"),
        _ => Error(error)
    };

    /// <summary>
    /// Matches the whole message, case-sensitively, against every text of the current language, one
    /// value at a time. A text produced by F with its placeholders filled never equals its table
    /// entry, so F("ConfigError", "x") thrown as a message falls through to the type switch. A
    /// message written while another language was active also falls through. Both callers try this
    /// first and then test their switch arms from the top down. FileNotFoundException is therefore
    /// caught before the broader IOException arm. An OverflowException becomes EditNumber in
    /// EditError but "Unexpected error (OverflowException)." in Error with "en". Arms EditError
    /// does not cover are handed on to Error.
    /// </summary>
    static string? Own(Exception error) => Resources[Language].Values.Contains(error.Message) ? error.Message : null;

    /// <summary>
    /// Built-in templates are named in the user's language; a user's own template keeps the names
    /// its author gave it.
    /// </summary>
    internal static string TemplateName(DentalTemplate template) => DentalTemplates.IsBuiltIn(template.Id) ? T("Template." + template.Id) : template.Name;

    /// <summary>
    /// Whether the table is used depends only on DentalTemplates.IsBuiltIn for the template's Id,
    /// never on the slot. A user template whose slot ids match built-in ones still shows its own
    /// labels. For example, a built-in template with id "builtin-bw2" and a slot "bw-r" shows
    /// T("Slot.bw-r"), which is "BW right" in English. A slot id without a row in the table comes
    /// out as the key itself, such as "Slot.bw-x", through T's fallback. TemplateName above behaves
    /// the same way with "Template." plus the template id.
    /// </summary>
    internal static string SlotLabel(DentalTemplate template, DentalSlot slot) => DentalTemplates.IsBuiltIn(template.Id) ? T("Slot." + slot.Id) : slot.Label;
}
