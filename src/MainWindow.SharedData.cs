/*
 * Holds the main window's shared static data: one HTTP client with tight redirect, time and size
 * limits, two extension sets that sort files into photo or video, and two tables that map each
 * Chinese interface string to its display text in other languages. The Chinese text itself is the
 * lookup key, so a string must match a key character for character to be translated. Status text
 * is routed onto the UI thread, and AppSettings carries the stored user choices together with
 * their first-run defaults.
 */
using Microsoft.UI.Xaml;

using System;
using System.Collections.Generic;
using System.Net.Http;

namespace TelsaTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One static client is shared across all requests, so its handler and connection pool are
    /// reused instead of being built per call. With AllowAutoRedirect off, a 3xx response comes
    /// back to the caller as the final response and its Location is not followed.
    /// MaxResponseContentBufferSize caps buffered content at 256 × 1024 = 262,144 bytes. Reads that
    /// buffer the whole body, such as GetStringAsync or GetByteArrayAsync, throw once a body
    /// exceeds that cap. Responses read as a stream are not held to it.
    /// </summary>
    private static readonly HttpClient RemoteMediaHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        // Each request gets up to five minutes in total. When that runs out, HttpClient cancels
        // the call and throws a TaskCanceledException. These limits have to be set here, before
        // the first request, because HttpClient throws on any change to them after a request has
        // been sent.
        Timeout = TimeSpan.FromMinutes(5),
        MaxResponseContentBufferSize = 256 * 1024
    };

    /// <summary>
    /// Matching ignores case, so ".JPG" and ".Jpeg" both match. Entries carry the leading dot, the
    /// same form Path.GetExtension returns, so a lookup without the dot would miss. ".gif" is
    /// listed here and not in the video set.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
    };

    /// <summary>
    /// Uses the same case-insensitive, dot-prefixed form as the image set. No extension appears in
    /// both sets, so a file falls into at most one of them. An extension in neither set, such as
    /// ".txt", belongs to neither category.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mkv", ".avi", ".webm", ".wmv", ".m4v", ".mpeg", ".mpg", ".flv", ".ts"
    };

    /// <summary>
    /// Each key is the Chinese source string, which also serves as the Chinese display text, and
    /// each value holds the English and Japanese forms. The dictionary uses the default ordinal
    /// comparer, so keys must match exactly, including full-width punctuation like "（秒）" and the
    /// single "…" character rather than three dots. Figures inside labels, such as "640 × 480 · 30
    /// FPS", are repeated verbatim in every translation.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Japanese)> LocalizedText = new()
    {
        ["就绪"] = ("Ready", "準備完了"),
        ["虚拟摄像头 · 图片/视频媒体源 · 640 × 480 · 30 FPS"] = ("Virtual Camera · Photo/Video Sources · 640 × 480 · 30 FPS", "仮想カメラ · 写真/動画ソース · 640 × 480 · 30 FPS"),
        ["跟随系统"] = ("System", "システムに合わせる"),
        ["浅色"] = ("Light", "ライト"),
        ["深色"] = ("Dark", "ダーク"),
        ["导入媒体"] = ("Import Media", "メディアを読み込む"),
        ["选择图片或视频，画面将出现在摄像头中"] = ("Choose a photo or video to show in the camera", "カメラに表示する写真または動画を選択"),
        ["浏览文件"] = ("Browse Files", "ファイルを参照"),
        ["画面缩放"] = ("Zoom", "ズーム"),
        ["重置"] = ("Reset", "リセット"),
        ["跟随比例"] = ("Fit", "全体表示"),
        ["填充"] = ("Fill", "塗りつぶし"),
        ["裁剪"] = ("Crop", "トリミング"),
        ["同步作用于摄像头输出"] = ("Also applied to camera output", "カメラ出力にも適用"),
        ["画笔"] = ("Draw", "描画"),
        ["移动"] = ("Move", "移動"),
        ["红色"] = ("Red", "赤"),
        ["黄色"] = ("Yellow", "黄"),
        ["蓝色"] = ("Blue", "青"),
        ["白色"] = ("White", "白"),
        ["文字"] = ("Text", "テキスト"),
        ["撤销"] = ("Undo", "元に戻す"),
        ["清除标注"] = ("Clear", "注釈を消去"),
        ["标注实时叠加到摄像头输出"] = ("Annotations are included in camera output", "注釈はカメラ出力に重ねられます"),
        ["尚未选择媒体"] = ("No media selected", "メディアが選択されていません"),
        ["清空"] = ("Clear media", "メディアをクリア"),
        ["镜像画面"] = ("Mirror", "左右反転"),
        ["循环关"] = ("Loop off", "ループ オフ"),
        ["循环开"] = ("Loop on", "ループ オン"),
        ["虚拟设备"] = ("Virtual Device", "仮想デバイス"),
        ["检测驱动中…"] = ("Checking driver…", "ドライバーを確認中…"),
        ["安装驱动"] = ("Install Driver", "ドライバーをインストール"),
        ["卸载驱动"] = ("Uninstall Driver", "ドライバーをアンインストール"),
        ["多图轮播间隔（秒）"] = ("Slideshow interval (seconds)", "スライド間隔（秒）"),
        ["启动摄像头输出"] = ("Start Camera Output", "カメラ出力を開始"),
        ["停止输出"] = ("Stop Output", "出力を停止"),
        ["版权所有：Rowan"] = ("Copyright: Rowan", "著作権: Rowan"),
        ["选择应用外观"] = ("Choose appearance", "外観を選択"),
        ["切换界面语言"] = ("Change interface language", "表示言語を変更"),
        ["选择标注颜色"] = ("Annotation color", "注釈の色"),
        ["调整画笔粗细"] = ("Adjust brush size", "ペンの太さ"),
        ["撤销最近一笔或一条文字"] = ("Undo the latest stroke or text", "直前の線または文字を元に戻す"),
        ["清除全部标注"] = ("Clear all annotations", "すべての注釈を消去"),
        ["在预览和摄像头输出上绘制标注"] = ("Draw on preview and camera output", "プレビューとカメラ出力に描画"),
        ["拖动移动已有文字或笔迹"] = ("Drag existing text or strokes to move", "既存のテキストや線をドラッグして移動"),
        ["点击后在预览中选择文字位置"] = ("Click the preview to place text", "プレビューをクリックして文字を配置"),
        ["缩小预览和摄像头输出"] = ("Zoom out preview and camera output", "プレビューとカメラ出力を縮小"),
        ["放大预览和摄像头输出"] = ("Zoom in preview and camera output", "プレビューとカメラ出力を拡大"),
        ["画面缩放比例"] = ("Zoom level", "ズーム倍率"),
        ["恢复 100%"] = ("Reset to 100%", "100%に戻す"),
        ["选择预览画面适配方式"] = ("Preview fit mode", "プレビュー表示方法"),
        ["摄像头设备名：Unity Video Capture"] = ("Camera device: Unity Video Capture", "カメラデバイス: Unity Video Capture"),
        ["移除当前媒体并停止输出"] = ("Remove current media and stop output", "メディアを削除して出力を停止"),
        ["部分软件会左右翻转摄像头画面，勾选可抵消"] = ("Correct mirrored camera output", "カメラ映像の左右反転を補正"),
        ["视频播完后从头循环"] = ("Loop video playback", "動画を繰り返し再生"),
        ["输出中"] = ("Streaming", "出力中"),
        ["正在输出图片"] = ("Streaming image", "画像を出力中"),
        ["正在输出视频"] = ("Streaming video", "動画を出力中"),
        ["已停止输出"] = ("Output stopped", "出力を停止しました"),
        ["已清除全部标注"] = ("All annotations cleared", "すべての注釈を消去しました"),
        ["已撤销最近一项标注"] = ("Last annotation undone", "直前の注釈を元に戻しました"),
        ["文字标注已添加"] = ("Text annotation added", "テキスト注釈を追加しました"),
        ["标注模式已关闭"] = ("Drawing mode off", "描画モードを解除しました"),
        ["已清空媒体，等待导入"] = ("Media cleared; ready to import", "メディアを消去しました。読み込み待ちです"),
        ["请先选择图片或视频"] = ("Choose a photo or video first", "先に写真または動画を選択してください"),
        ["虚拟摄像头驱动未安装，请先安装驱动"] = ("Virtual camera driver is not installed", "仮想カメラドライバーがインストールされていません"),
        ["已安装 · 摄像头设备「Unity Video Capture」"] = ("Installed · Camera: Unity Video Capture", "インストール済み · カメラ: Unity Video Capture"),
        ["未安装 · 安装后系统将出现虚拟摄像头"] = ("Not installed · Install to add the virtual camera", "未インストール · インストールすると仮想カメラが追加されます"),
        ["访问官网"] = ("Visit Website", "公式サイトを開く"),
        ["官网未能打开"] = ("Could not open the website", "ウェブサイトを開けませんでした"),
        ["正在校验更新包…"] = ("Verifying update package…", "更新パッケージを検証中…"),
        ["正在解压更新包…"] = ("Extracting update package…", "更新パッケージを展開中…"),
        ["更新器已启动，正在重启…"] = ("Updater started; restarting…", "更新プログラムを起動しました。再起動中…"),
        ["启动后在支持虚拟摄像头的应用中选择「Unity Video Capture」即可看到画面。拖动图片或视频到左侧预览区也可快速导入。"] = ("Select Unity Video Capture in your video app. Drag a photo or video into the preview to import it.", "ビデオアプリで Unity Video Capture を選択してください。写真や動画をプレビューにドラッグして読み込めます。")
    };

    /// <summary>
    /// Holds six more languages for the same Chinese keys, stored by fixed position. Going by the
    /// entries' contents, index 0 is Spanish, 1 French, 2 German, 3 Korean, 4 Portuguese and 5
    /// Russian. Every array must keep exactly that length and order, because a shorter array or a
    /// swapped pair would show one language's text under another. The collection-expression
    /// brackets build plain string arrays. The two tables do not share the same key set: "添加" and
    /// "取消" appear only here.
    /// </summary>
    private static readonly Dictionary<string, string[]> AdditionalTranslations = new()
    {
        ["虚拟摄像头 · 图片/视频媒体源 · 640 × 480 · 30 FPS"] = ["Cámara virtual · Fotos/Vídeos · 640 × 480 · 30 FPS", "Caméra virtuelle · Photos/Vidéos · 640 × 480 · 30 FPS", "Virtuelle Kamera · Fotos/Videos · 640 × 480 · 30 FPS", "가상 카메라 · 사진/동영상 · 640 × 480 · 30 FPS", "Câmera virtual · Fotos/Vídeos · 640 × 480 · 30 FPS", "Виртуальная камера · Фото/видео · 640 × 480 · 30 FPS"],
        ["选择图片或视频，画面将出现在摄像头中"] = ["Elige una foto o vídeo para mostrar en la cámara", "Choisissez une photo ou une vidéo à afficher", "Foto oder Video für die Kamera auswählen", "카메라에 표시할 사진 또는 동영상 선택", "Escolha uma foto ou vídeo para exibir", "Выберите фото или видео для камеры"],
        ["同步作用于摄像头输出"] = ["También se aplica a la cámara", "Également appliqué à la caméra", "Auch auf Kameraausgabe angewendet", "카메라 출력에도 적용", "Também aplicado à câmera", "Также применяется к камере"],
        ["标注实时叠加到摄像头输出"] = ["Las anotaciones aparecen en la cámara", "Les annotations apparaissent dans la sortie caméra", "Anmerkungen erscheinen in der Kameraausgabe", "주석이 카메라 출력에 표시됩니다", "Anotações aparecem na câmera", "Аннотации отображаются в камере"],
        ["选择应用外观"] = ["Elegir apariencia", "Choisir l’apparence", "Darstellung wählen", "모양 선택", "Escolher aparência", "Выбрать оформление"],
        ["切换界面语言"] = ["Cambiar idioma", "Changer de langue", "Sprache ändern", "언어 변경", "Alterar idioma", "Сменить язык"],
        ["选择标注颜色"] = ["Color de anotación", "Couleur d’annotation", "Anmerkungsfarbe", "주석 색상", "Cor da anotação", "Цвет аннотации"],
        ["调整画笔粗细"] = ["Tamaño del pincel", "Taille du pinceau", "Pinselgröße", "펜 굵기", "Tamanho do pincel", "Размер кисти"],
        ["撤销最近一笔或一条文字"] = ["Deshacer el último trazo o texto", "Annuler le dernier trait ou texte", "Letzten Strich oder Text rückgängig", "마지막 선 또는 텍스트 실행 취소", "Desfazer o último traço ou texto", "Отменить последний штрих или текст"],
        ["清除全部标注"] = ["Borrar todas las anotaciones", "Effacer toutes les annotations", "Alle Anmerkungen löschen", "주석 모두 지우기", "Limpar todas as anotações", "Удалить все аннотации"],
        ["在预览和摄像头输出上绘制标注"] = ["Dibujar en la vista previa y la cámara", "Dessiner dans l’aperçu et la caméra", "In Vorschau und Kameraausgabe zeichnen", "미리보기 및 카메라 출력에 그리기", "Desenhar na prévia e na câmera", "Рисовать в предпросмотре и камере"],
        ["拖动移动已有文字或笔迹"] = ["Arrastra texto o trazos para moverlos", "Faites glisser le texte ou les traits", "Text oder Striche zum Verschieben ziehen", "텍스트나 선을 드래그하여 이동", "Arraste textos ou traços para mover", "Перетащите текст или штрихи"],
        ["点击后在预览中选择文字位置"] = ["Haz clic en la vista previa para colocar texto", "Cliquez dans l’aperçu pour placer le texte", "In Vorschau klicken, um Text zu platzieren", "미리보기를 클릭해 텍스트 배치", "Clique na prévia para posicionar o texto", "Щёлкните предпросмотр для размещения текста"],
        ["缩小预览和摄像头输出"] = ["Reducir vista previa y cámara", "Réduire l’aperçu et la caméra", "Vorschau und Kamera verkleinern", "미리보기 및 카메라 축소", "Reduzir prévia e câmera", "Уменьшить предпросмотр и камеру"],
        ["放大预览和摄像头输出"] = ["Ampliar vista previa y cámara", "Agrandir l’aperçu et la caméra", "Vorschau und Kamera vergrößern", "미리보기 및 카메라 확대", "Ampliar prévia e câmera", "Увеличить предпросмотр и камеру"],
        ["画面缩放比例"] = ["Nivel de zoom", "Niveau de zoom", "Zoomstufe", "확대 비율", "Nível de zoom", "Уровень масштаба"],
        ["恢复 100%"] = ["Restablecer al 100 %", "Revenir à 100 %", "Auf 100 % zurücksetzen", "100%로 재설정", "Redefinir para 100%", "Сбросить до 100%"],
        ["选择预览画面适配方式"] = ["Modo de ajuste de vista previa", "Mode d’ajustement de l’aperçu", "Vorschaumodus wählen", "미리보기 맞춤 방식", "Modo de ajuste da prévia", "Режим отображения предпросмотра"],
        ["摄像头设备名：Unity Video Capture"] = ["Dispositivo: Unity Video Capture", "Périphérique : Unity Video Capture", "Gerät: Unity Video Capture", "카메라 장치: Unity Video Capture", "Dispositivo: Unity Video Capture", "Устройство: Unity Video Capture"],
        ["移除当前媒体并停止输出"] = ["Quitar el medio actual y detener", "Retirer le média et arrêter la sortie", "Aktuelles Medium entfernen und Ausgabe stoppen", "현재 미디어 제거 및 출력 중지", "Remover mídia atual e parar", "Удалить медиа и остановить вывод"],
        ["部分软件会左右翻转摄像头画面，勾选可抵消"] = ["Corrige la imagen invertida en algunas aplicaciones", "Corrige l’image inversée dans certaines applications", "Korrigiert gespiegeltes Bild in manchen Apps", "일부 앱의 좌우 반전 보정", "Corrige imagem espelhada em alguns aplicativos", "Исправляет зеркальное изображение в некоторых приложениях"],
        ["视频播完后从头循环"] = ["Repetir vídeo al terminar", "Recommencer la vidéo à la fin", "Video nach Ende wiederholen", "영상 종료 후 반복 재생", "Repetir vídeo ao terminar", "Повторять видео после завершения"],
        ["启动后在支持虚拟摄像头的应用中选择「Unity Video Capture」即可看到画面。拖动图片或视频到左侧预览区也可快速导入。"] = ["Selecciona Unity Video Capture en tu aplicación de vídeo. Arrastra fotos o vídeos a la vista previa para importarlos.", "Sélectionnez Unity Video Capture dans votre application vidéo. Glissez des médias dans l’aperçu pour les importer.", "Wähle Unity Video Capture in deiner Video-App. Ziehe Medien in die Vorschau, um sie zu importieren.", "영상 앱에서 Unity Video Capture를 선택하세요. 미디어를 미리보기로 끌어와 가져올 수 있습니다.", "Selecione Unity Video Capture no aplicativo de vídeo. Arraste arquivos para a prévia para importar.", "Выберите Unity Video Capture в видеоприложении. Перетащите файлы в окно предпросмотра."],
        ["就绪"] = ["Listo", "Prêt", "Bereit", "준비", "Pronto", "Готово"],
        ["导入媒体"] = ["Importar medios", "Importer un média", "Medien importieren", "미디어 가져오기", "Importar mídia", "Импортировать медиа"],
        ["浏览文件"] = ["Examinar archivos", "Parcourir les fichiers", "Dateien durchsuchen", "파일 찾아보기", "Procurar arquivos", "Обзор файлов"],
        ["画面缩放"] = ["Zoom", "Zoom", "Zoom", "확대/축소", "Zoom", "Масштаб"],
        ["重置"] = ["Restablecer", "Réinitialiser", "Zurücksetzen", "초기화", "Redefinir", "Сбросить"],
        ["跟随比例"] = ["Ajustar", "Ajuster", "Einpassen", "맞춤", "Ajustar", "По размеру"],
        ["填充"] = ["Rellenar", "Remplir", "Füllen", "채우기", "Preencher", "Заполнить"],
        ["裁剪"] = ["Recortar", "Recadrer", "Zuschneiden", "자르기", "Recortar", "Обрезать"],
        ["画笔"] = ["Dibujar", "Dessiner", "Zeichnen", "그리기", "Desenhar", "Рисовать"],
        ["移动"] = ["Mover", "Déplacer", "Verschieben", "이동", "Mover", "Переместить"],
        ["红色"] = ["Rojo", "Rouge", "Rot", "빨강", "Vermelho", "Красный"],
        ["黄色"] = ["Amarillo", "Jaune", "Gelb", "노랑", "Amarelo", "Жёлтый"],
        ["蓝色"] = ["Azul", "Bleu", "Blau", "파랑", "Azul", "Синий"],
        ["白色"] = ["Blanco", "Blanc", "Weiß", "흰색", "Branco", "Белый"],
        ["文字"] = ["Texto", "Texte", "Text", "텍스트", "Texto", "Текст"],
        ["撤销"] = ["Deshacer", "Annuler", "Rückgängig", "실행 취소", "Desfazer", "Отменить"],
        ["清除标注"] = ["Borrar", "Effacer", "Löschen", "지우기", "Limpar", "Очистить"],
        ["尚未选择媒体"] = ["No hay medios seleccionados", "Aucun média sélectionné", "Keine Medien ausgewählt", "미디어가 선택되지 않음", "Nenhuma mídia selecionada", "Медиа не выбрано"],
        ["清空"] = ["Quitar medios", "Effacer le média", "Medien entfernen", "미디어 비우기", "Limpar mídia", "Очистить медиа"],
        ["镜像画面"] = ["Reflejar", "Miroir", "Spiegeln", "좌우 반전", "Espelhar", "Отразить"],
        ["循环关"] = ["Bucle desactivado", "Boucle désactivée", "Schleife aus", "반복 끄기", "Repetição desligada", "Повтор выкл."],
        ["循环开"] = ["Bucle activado", "Boucle activée", "Schleife ein", "반복 켜기", "Repetição ligada", "Повтор вкл."],
        ["虚拟设备"] = ["Dispositivo virtual", "Périphérique virtuel", "Virtuelles Gerät", "가상 장치", "Dispositivo virtual", "Виртуальное устройство"],
        ["安装驱动"] = ["Instalar controlador", "Installer le pilote", "Treiber installieren", "드라이버 설치", "Instalar driver", "Установить драйвер"],
        ["卸载驱动"] = ["Desinstalar controlador", "Désinstaller le pilote", "Treiber deinstallieren", "드라이버 제거", "Desinstalar driver", "Удалить драйвер"],
        ["多图轮播间隔（秒）"] = ["Intervalo de diapositivas (s)", "Intervalle du diaporama (s)", "Diashow-Intervall (s)", "슬라이드 간격(초)", "Intervalo da apresentação (s)", "Интервал слайд-шоу (с)"],
        ["启动摄像头输出"] = ["Iniciar salida de cámara", "Démarrer la sortie caméra", "Kameraausgabe starten", "카메라 출력 시작", "Iniciar saída da câmera", "Запустить вывод камеры"],
        ["停止输出"] = ["Detener salida", "Arrêter la sortie", "Ausgabe stoppen", "출력 중지", "Parar saída", "Остановить вывод"],
        ["访问官网"] = ["Visitar sitio web", "Visiter le site", "Website besuchen", "웹사이트 방문", "Visitar o site", "Посетить сайт"],
        ["官网未能打开"] = ["No se pudo abrir el sitio web", "Impossible d’ouvrir le site", "Website konnte nicht geöffnet werden", "웹사이트를 열 수 없습니다", "Não foi possível abrir o site", "Не удалось открыть сайт"],
        ["正在校验更新包…"] = ["Verificando el paquete de actualización…", "Vérification du package de mise à jour…", "Updatepaket wird überprüft…", "업데이트 패키지 확인 중…", "Verificando o pacote de atualização…", "Проверка пакета обновления…"],
        ["正在解压更新包…"] = ["Extrayendo el paquete de actualización…", "Extraction du package de mise à jour…", "Updatepaket wird entpackt…", "업데이트 패키지 압축 해제 중…", "Extraindo o pacote de atualização…", "Распаковка пакета обновления…"],
        ["更新器已启动，正在重启…"] = ["Actualizador iniciado; reiniciando…", "Programme de mise à jour lancé ; redémarrage…", "Updater gestartet; Neustart…", "업데이터 시작됨, 다시 시작 중…", "Atualizador iniciado; reiniciando…", "Средство обновления запущено; перезапуск…"],
        ["输出中"] = ["Transmitiendo", "Diffusion en cours", "Streaming", "출력 중", "Transmitindo", "Передача"],
        ["正在输出图片"] = ["Transmitiendo imagen", "Image en cours", "Bild wird übertragen", "이미지 출력 중", "Transmitindo imagem", "Передача изображения"],
        ["正在输出视频"] = ["Transmitiendo vídeo", "Vidéo en cours", "Video wird übertragen", "동영상 출력 중", "Transmitindo vídeo", "Передача видео"],
        ["已停止输出"] = ["Transmisión detenida", "Diffusion arrêtée", "Übertragung gestoppt", "출력 중지됨", "Transmissão parada", "Передача остановлена"],
        ["已安装 · 摄像头设备「Unity Video Capture」"] = ["Instalado · Cámara: Unity Video Capture", "Installé · Caméra : Unity Video Capture", "Installiert · Kamera: Unity Video Capture", "설치됨 · 카메라: Unity Video Capture", "Instalado · Câmera: Unity Video Capture", "Установлено · Камера: Unity Video Capture"],
        ["未安装 · 安装后系统将出现虚拟摄像头"] = ["No instalado · Instale para añadir la cámara virtual", "Non installé · Installez pour ajouter la caméra virtuelle", "Nicht installiert · Installieren, um die virtuelle Kamera hinzuzufügen", "미설치 · 설치하면 가상 카메라가 추가됩니다", "Não instalado · Instale para adicionar a câmera virtual", "Не установлено · Установите виртуальную камеру"],
        ["已清除全部标注"] = ["Anotaciones borradas", "Annotations effacées", "Alle Anmerkungen gelöscht", "주석 모두 지움", "Anotações apagadas", "Аннотации удалены"],
        ["已撤销最近一项标注"] = ["Última anotación deshecha", "Dernière annotation annulée", "Letzte Anmerkung rückgängig", "마지막 주석 실행 취소", "Última anotação desfeita", "Последняя аннотация отменена"],
        ["文字标注已添加"] = ["Texto añadido", "Texte ajouté", "Text hinzugefügt", "텍스트 추가됨", "Texto adicionado", "Текст добавлен"],
        ["标注模式已关闭"] = ["Modo de dibujo desactivado", "Mode dessin désactivé", "Zeichenmodus aus", "그리기 모드 꺼짐", "Modo de desenho desligado", "Режим рисования выключен"],
        ["版权所有：Rowan"] = ["Copyright: Rowan", "Copyright : Rowan", "Copyright: Rowan", "저작권: Rowan", "Direitos autorais: Rowan", "Авторское право: Rowan"],
        ["添加"] = ["Añadir", "Ajouter", "Hinzufügen", "추가", "Adicionar", "Добавить"],
        ["取消"] = ["Cancelar", "Annuler", "Abbrechen", "취소", "Cancelar", "Отмена"]
    };

    // 状态消息可能在非 UI 线程触发，需要切换回 UI 线程更新。
    private void SetStatus(string status)
    {
        // TryEnqueue posts the lambda even when it is already called on the UI thread, so the text
        // changes on a later dispatcher pass, not before this method returns. Posted calls run in
        // order, so the last status posted is the one left showing. If the dispatcher queue is
        // shutting down, TryEnqueue returns false and this update never runs, because the return
        // value is not checked.
        DispatcherQueue.TryEnqueue(() => StatusText.Text = status);
    }

    /// <summary>
    /// A plain property bag of stored user choices. The property initializers are the first-run
    /// defaults. When an instance is created through its parameterless constructor and then filled
    /// from stored data, any property missing from that data keeps its initializer value.
    /// </summary>
    private sealed class AppSettings
    {
        /// <summary>
        /// Null means no media has been recorded. Otherwise it holds whatever string was stored;
        /// nothing here checks that the string still refers to something that exists.
        /// </summary>
        public string? LastMedia { get; set; }
        public bool Mirror { get; set; }
        /// <summary>
        /// Starts as true, unlike Mirror, which defaults to false.
        /// </summary>
        public bool Loop { get; set; } = true;
        /// <summary>
        /// Whole seconds as an int, default 5, so a fractional interval such as 2.5 cannot be
        /// stored.
        /// </summary>
        public int SlideSec { get; set; } = 5;
        /// <summary>
        /// Default 1.0 is the unscaled level, matching the "100%" named by the reset label; 1.5
        /// would correspond to 150%.
        /// </summary>
        public double Zoom { get; set; } = 1.0;
        /// <summary>
        /// Theme, PreviewMode and Language stay 0 unless stored data sets them. Which option each
        /// number selects is decided by the code that reads them, not here.
        /// </summary>
        public int Theme { get; set; }
        public int PreviewMode { get; set; }
        public int Language { get; set; }
        /// <summary>
        /// Initialised to an empty dictionary, so a fresh instance can be read and added to without
        /// a null check. Each string key maps to a DateTimeOffset.
        /// </summary>
        public Dictionary<string, DateTimeOffset> PopupHistory { get; set; } = new();
        /// <summary>
        /// Starts at default(DateTimeOffset), which equals DateTimeOffset.MinValue. A settings
        /// object that never recorded a check therefore holds a time earlier than any real one, and
        /// the time elapsed since it is always very large.
        /// </summary>
        public DateTimeOffset LastUpdateCheck { get; set; }
    }
}
