namespace TalvaVik;

internal static partial class BridgeLocalizer
{
    // Clés sources françaises stables du Bridge
    private static readonly Dictionary<string, Dictionary<string, string>> Exact = new(StringComparer.Ordinal)
    {
        // Hotlaps
        ["Hotlaps"] = L("Hotlaps","Hotlaps","Hotlaps","Hotlaps","Hotlaps"),

        // Navigation
        ["Tableau de bord"] = L("Dashboard","Übersicht","Panel","Dashboard","Painel"),
        ["Course en cours"] = L("Current session","Aktuelle Session","Sesión actual","Sessione corrente","Sessão atual"),
        ["Télémétrie"]      = L("Telemetry","Telemetrie","Telemetría","Telemetria","Telemetria"),
        ["Résultats"]       = L("Results","Ergebnisse","Resultados","Risultati","Resultados"),
        ["Race Control"]    = L("Race Control","Race Control","Race Control","Race Control","Race Control"),
        ["RaceGuard"]       = L("RaceGuard","RaceGuard","RaceGuard","RaceGuard","RaceGuard"),
        ["OBS / Diffusion"] = L("OBS / Broadcast","OBS / Übertragung","OBS / Emisión","OBS / Trasmissione","OBS / Transmissão"),
        ["Paramètres"]      = L("Settings","Einstellungen","Ajustes","Impostazioni","Definições"),
        ["Mise à jour"]     = L("Update","Aktualisierung","Actualización","Aggiornamento","Atualização"),
        ["Logs"]            = L("Logs","Protokolle","Registros","Log","Registos"),
        ["Aide / Support"]  = L("Help / Support","Hilfe / Support","Ayuda / Soporte","Aiuto / Supporto","Ajuda / Suporte"),
        ["Déconnexion"]     = L("Sign out","Abmelden","Cerrar sesión","Disconnetti","Terminar sessão"),
        ["Connexion"]       = L("Sign in","Anmelden","Iniciar sesión","Accedi","Iniciar sessão"),

        // État général
        ["Connecté"]        = L("Connected","Verbunden","Conectado","Connesso","Ligado"),
        ["Déconnecté"]      = L("Disconnected","Getrennt","Desconectado","Disconnesso","Desligado"),
        ["Connexion requise"]=L("Sign-in required","Anmeldung erforderlich","Inicio de sesión requerido","Accesso richiesto","Início de sessão necessário"),
        ["En attente"]      = L("Waiting","Warten","En espera","In attesa","Em espera"),
        ["En attente..."]   = L("Waiting...","Warten...","En espera...","In attesa...","Em espera..."),
        ["En attente du jeu..."] = L("Waiting for game...","Warte auf Spiel...","Esperando el juego...","In attesa del gioco...","À espera do jogo..."),
        ["Aucune session"]  = L("No session","Keine Session","Sin sesión","Nessuna sessione","Sem sessão"),
        ["Jeu non détecté"] = L("Game not detected","Spiel nicht erkannt","Juego no detectado","Gioco non rilevato","Jogo não detetado"),

        // Pilote / session
        ["Pilote"]          = L("Driver","Fahrer","Piloto","Pilota","Piloto"),
        ["Équipe"]          = L("Team","Team","Equipo","Team","Equipa"),
        ["Voiture"]         = L("Car","Fahrzeug","Coche","Auto","Carro"),
        ["Classe"]          = L("Class","Klasse","Clase","Classe","Classe"),
        ["Position"]        = L("Position","Position","Posición","Posizione","Posição"),
        ["Tour"]            = L("Lap","Runde","Vuelta","Giro","Volta"),
        ["Dernier"]         = L("Last","Letzte","Última","Ultimo","Última"),
        ["Meilleur"]        = L("Best","Beste","Mejor","Migliore","Melhor"),
        ["Piste"]           = L("Track","Strecke","Pista","Pista","Pista"),

        // Météo / indicateurs
        ["Météo"]           = L("Weather","Wetter","Clima","Meteo","Meteorologia"),
        ["Pluie"]           = L("Rain","Regen","Lluvia","Pioggia","Chuva"),
        ["Vent"]            = L("Wind","Wind","Viento","Vento","Vento"),
        ["Grip"]            = L("Grip","Grip","Agarre","Grip","Aderência"),
        ["Actif"]           = L("Active","Aktiv","Activo","Attivo","Ativo"),
        ["Actifs"]          = L("Active","Aktiv","Activos","Attivi","Ativos"),
        ["Désactivé"]       = L("Disabled","Deaktiviert","Desactivado","Disattivato","Desativado"),
        ["Désactivés"]      = L("Disabled","Deaktiviert","Desactivados","Disattivati","Desativados"),
        ["Autorisé"]        = L("Allowed","Erlaubt","Autorizado","Autorizzato","Autorizado"),
        ["Non autorisé"]    = L("Not allowed","Nicht erlaubt","No autorizado","Non autorizzato","Não autorizado"),

        // Actions
        ["Vérifier maintenant"] = L("Check now","Jetzt prüfen","Comprobar ahora","Controlla ora","Verificar agora"),
        ["Vérification en cours..."] = L("Checking...","Prüfung läuft...","Comprobando...","Controllo in corso...","A verificar..."),
        ["Ouvrir SimRace Hub"] = L("Open SimRace Hub","SimRace Hub öffnen","Abrir SimRace Hub","Apri SimRace Hub","Abrir SimRace Hub"),
        ["Vider"]           = L("Clear","Leeren","Vaciar","Svuota","Limpar"),
        ["Copier"]          = L("Copy","Kopieren","Copiar","Copia","Copiar"),

        // Langue UI
        ["Automatique (Windows)"] = L("Automatic (Windows)","Automatisch (Windows)","Automático (Windows)","Automatico (Windows)","Automático (Windows)"),
        ["Langue de l'interface"] = L("Interface language","Sprache der Oberfläche","Idioma de la interfaz","Lingua dell'interfaccia","Idioma da interface"),
        ["Détection automatique de la langue Windows. Le choix est mémorisé localement."] =
            L("Automatic Windows language detection. The selection is saved locally.","Automatische Erkennung der Windows-Sprache. Die Auswahl wird lokal gespeichert.","Detección automática del idioma de Windows. La selección se guarda localmente.","Rilevamento automatico della lingua di Windows. La scelta viene salvata localmente.","Deteção automática do idioma do Windows. A escolha é guardada localmente."),

        // Profil
        ["Courses"]        = L("Races","Rennen","Carreras","Gare","Corridas"),
        ["Victoires"]      = L("Wins","Siege","Victorias","Vittorie","Vitórias"),
        ["Podiums"]        = L("Podiums","Podien","Podios","Podi","Pódios"),
        ["Rating"]         = L("Rating","Rating","Rating","Rating","Rating"),
        ["RaceOS officiel"]= L("Official RaceOS","Offizielles RaceOS","RaceOS oficial","RaceOS ufficiale","RaceOS oficial"),
        ["DR"]             = L("DR","DR","DR","DR","DR"),
        ["SR"]             = L("SR","SR","SR","SR","SR"),
        ["DRIVER"]         = L("DRIVER","FAHRER","PILOTO","PILOTA","PILOTO"),
        ["ORGANIZER"]      = L("ORGANIZER","VERANSTALTER","ORGANIZADOR","ORGANIZZATORE","ORGANIZADOR"),
        ["BROADCASTER"]    = L("BROADCASTER","BROADCASTER","BROADCASTER","BROADCASTER","BROADCASTER"),
        ["STREAMER"]       = L("STREAMER","STREAMER","STREAMER","STREAMER","STREAMER"),

        // Tableau de bord logo
        ["COURSE EN COURS"] = L("CURRENT SESSION","AKTUELLE SESSION","SESIÓN ACTUAL","SESSIONE CORRENTE","SESSÃO ATUAL"),
        ["RÉSULTATS"]       = L("RESULTS","ERGEBNISSE","RESULTADOS","RISULTATI","RESULTADOS"),
        ["PARAMÈTRES"]      = L("SETTINGS","EINSTELLUNGEN","AJUSTES","IMPOSTAZIONI","DEFINIÇÕES"),
        ["MISE À JOUR"]     = L("UPDATE","AKTUALISIERUNG","ACTUALIZACIÓN","AGGIORNAMENTO","ATUALIZAÇÃO"),
        ["JOURNAL TECHNIQUE"]=L("TECHNICAL LOG","TECHNISCHES PROTOKOLL","REGISTRO TÉCNICO","LOG TECNICO","REGISTO TÉCNICO"),
        ["SESSION"]         = L("SESSION","SESSION","SESIÓN","SESSIONE","SESSÃO"),
        ["PILOTE / VOITURE"]= L("DRIVER / CAR","FAHRER / FAHRZEUG","PILOTO / COCHE","PILOTA / AUTO","PILOTO / CARRO"),
        ["CHRONOS"]         = L("LAP TIMES","RUNDENZEITEN","TIEMPOS","TEMPI","TEMPOS"),
        ["PISTE / MÉTÉO"]   = L("TRACK / WEATHER","STRECKE / WETTER","PISTA / CLIMA","PISTA / METEO","PISTA / METEOROLOGIA"),
        ["LIVE TIMING  •  RACE CONTROL"] = L("LIVE TIMING  •  RACE CONTROL","LIVE-TIMING  •  RACE CONTROL","LIVE TIMING  •  RACE CONTROL","LIVE TIMING  •  RACE CONTROL","LIVE TIMING  •  RACE CONTROL"),
        ["BROADCAST DIRECTOR"] = L("BROADCAST DIRECTOR","BROADCAST DIRECTOR","BROADCAST DIRECTOR","BROADCAST DIRECTOR","BROADCAST DIRECTOR"),
        ["REPLAY"]          = L("REPLAY","REPLAY","REPLAY","REPLAY","REPLAY"),
        ["MODE"]            = L("MODE","MODUS","MODO","MODALITÀ","MODO"),
        ["FOCUS / CAMÉRA"]  = L("FOCUS / CAMERA","FOKUS / KAMERA","FOCO / CÁMARA","FOCUS / CAMERA","FOCO / CÂMARA"),
        ["OVERLAYS"]        = L("OVERLAYS","OVERLAYS","OVERLAYS","OVERLAY","OVERLAYS"),
        ["LIVE / TOUR ACTUEL"] = L("LIVE / CURRENT LAP","LIVE / AKTUELLE RUNDE","LIVE / VUELTA ACTUAL","LIVE / GIRO ATTUALE","LIVE / VOLTA ATUAL"),
        ["PARTAGE SUR SIMRACE HUB"] = L("SHARE ON SIMRACE HUB","AUF SIMRACE HUB TEILEN","COMPARTIR EN SIMRACE HUB","CONDIVIDI SU SIMRACE HUB","PARTILHAR NO SIMRACE HUB"),
        ["Partager automatiquement mes tours valides"] = L("Automatically share my valid laps","Meine gültigen Runden automatisch teilen","Compartir automáticamente mis vueltas válidas","Condividi automaticamente i miei giri validi","Partilhar automaticamente as minhas voltas válidas"),
        ["Partager le dernier tour valide"] = L("Share last valid lap","Letzte gültige Runde teilen","Compartir última vuelta válida","Condividi ultimo giro valido","Partilhar última volta válida"),
        ["PROCHAINES COURSES LMU"] = L("UPCOMING LMU RACES","NÄCHSTE LMU-RENNEN","PRÓXIMAS CARRERAS LMU","PROSSIME GARE LMU","PRÓXIMAS CORRIDAS LMU"),
        ["DERNIERS CHRONOS DU SITE"] = L("LATEST SITE LAP TIMES","NEUESTE RUNDENZEITEN","ÚLTIMOS TIEMPOS DEL SITIO","ULTIMI TEMPI DEL SITO","ÚLTIMOS TEMPOS DO SITE"),
        ["DERNIERS RECORDS DU SITE"] = L("LATEST SITE RECORDS","NEUESTE STRECKENREKORDE","ÚLTIMOS RÉCORDS DEL SITIO","ULTIMI RECORD DEL SITO","ÚLTIMOS RECORDES DO SITE"),
        ["DERNIERS ÉVÉNEMENTS RACEGUARD"] = L("LATEST RACEGUARD EVENTS","LETZTE RACEGUARD-EREIGNISSE","ÚLTIMOS EVENTOS RACEGUARD","ULTIMI EVENTI RACEGUARD","ÚLTIMOS EVENTOS RACEGUARD"),
        ["Live Timing alimenté directement par les données LMU / rFactor 2."] = L("Live Timing powered directly by LMU / rFactor 2 data.","Live-Timing direkt aus LMU-/rFactor-2-Daten.","Live Timing alimentado directamente por datos de LMU / rFactor 2.","Live Timing alimentato direttamente dai dati LMU / rFactor 2.","Live Timing alimentado diretamente pelos dados LMU / rFactor 2."),
        ["Outils organisateur et état des services de contrôle course."] = L("Organizer tools and race-control service status.","Veranstalter-Werkzeuge und Status der Rennleitungsdienste.","Herramientas del organizador y estado de los servicios de control de carrera.","Strumenti organizzatore e stato dei servizi di direzione gara.","Ferramentas do organizador e estado dos serviços de controlo de corrida."),
        ["RaceGuardSystem • intégrité, preuve de vie et diagnostic temps réel."] = L("RaceGuardSystem • integrity, heartbeat proof and real-time diagnostics.","RaceGuardSystem • Integrität, Lebenszeichen und Echtzeitdiagnose.","RaceGuardSystem • integridad, prueba de vida y diagnóstico en tiempo real.","RaceGuardSystem • integrità, prova di vita e diagnostica in tempo reale.","RaceGuardSystem • integridade, prova de vida e diagnóstico em tempo real."),
        ["État Broadcast Director, replays, caméra et overlays."] = L("Broadcast Director, replay, camera and overlay status.","Status von Broadcast Director, Replays, Kamera und Overlays.","Estado de Broadcast Director, repeticiones, cámara y overlays.","Stato di Broadcast Director, replay, camera e overlay.","Estado do Broadcast Director, replays, câmara e overlays."),
        ["Configuration du Bridge. Le tableau de bord reste accessible en permanence."] = L("Bridge configuration. The dashboard remains available at all times.","Bridge-Konfiguration. Die Übersicht bleibt jederzeit erreichbar.","Configuración del Bridge. El panel permanece accesible en todo momento.","Configurazione del Bridge. La dashboard resta sempre accessibile.","Configuração do Bridge. O painel permanece sempre acessível."),
        ["Updater FULL universel : passage direct vers la dernière version publiée."] = L("Universal FULL updater: direct upgrade to the latest published version.","Universeller FULL-Updater: direkt auf die neueste veröffentlichte Version.","Actualizador FULL universal: actualización directa a la última versión publicada.","Updater FULL universale: passaggio diretto all'ultima versione pubblicata.","Atualizador FULL universal: atualização direta para a versão publicada mais recente."),
        ["Accès rapide aux ressources SimRace Hub."] = L("Quick access to SimRace Hub resources.","Schnellzugriff auf SimRace-Hub-Ressourcen.","Acceso rápido a los recursos de SimRace Hub.","Accesso rapido alle risorse SimRace Hub.","Acesso rápido aos recursos SimRace Hub."),
        ["Besoin d'aide ? Ouvre SimRace Hub pour accéder au support et à ton compte Bridge."] = L("Need help? Open SimRace Hub to access support and your Bridge account.","Brauchst du Hilfe? Öffne SimRace Hub für Support und dein Bridge-Konto.","¿Necesitas ayuda? Abre SimRace Hub para acceder al soporte y a tu cuenta Bridge.","Hai bisogno di aiuto? Apri SimRace Hub per accedere al supporto e al tuo account Bridge.","Precisas de ajuda? Abre o SimRace Hub para aceder ao suporte e à tua conta Bridge."),
        ["Verrou réseau actif : aucun envoi vers SimRace Hub et aucune réception/commande du site."] = L("Network lock active: no data is sent to SimRace Hub and no site commands are received.","Netzwerksperre aktiv: keine Daten an SimRace Hub und keine Befehle von der Website.","Bloqueo de red activo: no se envían datos a SimRace Hub ni se reciben comandos del sitio.","Blocco di rete attivo: nessun invio a SimRace Hub e nessun comando ricevuto dal sito.","Bloqueio de rede ativo: nenhum envio para o SimRace Hub e nenhum comando recebido do site."),
        ["Verrou réseau actif : sans connexion, aucun envoi vers SimRace Hub et aucune réception/commande du site."] = L("Network lock active: while signed out, nothing is sent to SimRace Hub and no site commands are received.","Netzwerksperre aktiv: ohne Anmeldung werden keine Daten gesendet und keine Website-Befehle empfangen.","Bloqueo de red activo: sin iniciar sesión no se envía nada ni se reciben comandos del sitio.","Blocco di rete attivo: senza accesso non viene inviato nulla e non si ricevono comandi dal sito.","Bloqueio de rede ativo: sem sessão iniciada nada é enviado nem são recebidos comandos do site."),

        // OBS
        ["ACCÈS ORGANISATEUR"] = L("ORGANIZER ACCESS","VERANSTALTER-ZUGRIFF","ACCESO DEL ORGANIZADOR","ACCESSO ORGANIZZATORE","ACESSO DO ORGANIZADOR"),
        ["ÉTAT PISTE"]      = L("TRACK STATUS","STRECKENSTATUS","ESTADO DE PISTA","STATO PISTA","ESTADO DA PISTA"),
        ["SÉCURITÉ"]        = L("SECURITY","SICHERHEIT","SEGURIDAD","SICUREZZA","SEGURANÇA"),
        ["ÉTAT DU RÉSULTAT"]= L("RESULT STATUS","ERGEBNISSTATUS","ESTADO DEL RESULTADO","STATO DEL RISULTATO","ESTADO DO RESULTADO"),
        ["DÉTECTION"]       = L("DETECTION","ERKENNUNG","DETECCIÓN","RILEVAMENTO","DETEÇÃO"),
        ["VÉRIFICATION"]    = L("VERIFICATION","PRÜFUNG","VERIFICACIÓN","VERIFICA","VERIFICAÇÃO"),
        ["VALIDATION / SÉCURITÉ"]=L("VALIDATION / SECURITY","VALIDIERUNG / SICHERHEIT","VALIDACIÓN / SEGURIDAD","VALIDAZIONE / SICUREZZA","VALIDAÇÃO / SEGURANÇA"),
        ["SANTÉ LOCALE RACEGUARD"]=L("LOCAL RACEGUARD HEALTH","LOKALER RACEGUARD-STATUS","SALUD LOCAL DE RACEGUARD","STATO LOCALE RACEGUARD","SAÚDE LOCAL DO RACEGUARD"),
        ["CHAÎNE DE PREUVE"]= L("PROOF CHAIN","BEWEISKETTE","CADENA DE PRUEBA","CATENA DI PROVA","CADEIA DE PROVA"),
        ["ÉVÉNEMENTS SIMRACE HUB"]=L("SIMRACE HUB EVENTS","SIMRACE-HUB-EVENTS","EVENTOS SIMRACE HUB","EVENTI SIMRACE HUB","EVENTOS SIMRACE HUB"),
        ["JEU DÉTECTÉ"]     = L("GAME DETECTED","SPIEL ERKANNT","JUEGO DETECTADO","GIOCO RILEVATO","JOGO DETETADO"),
        ["CONNEXION SITE"]  = L("SITE CONNECTION","WEBSITE-VERBINDUNG","CONEXIÓN AL SITIO","CONNESSIONE SITO","LIGAÇÃO AO SITE"),
        ["RACEGUARD"]       = L("RACEGUARD","RACEGUARD","RACEGUARD","RACEGUARD","RACEGUARD"),
        ["DIFFUSION / OBS"] = L("BROADCAST / OBS","ÜBERTRAGUNG / OBS","EMISIÓN / OBS","TRASMISSIONE / OBS","TRANSMISSÃO / OBS"),
        ["DERNIERS ÉVÉNEMENTS"] = L("LATEST EVENTS","LETZTE EREIGNISSE","ÚLTIMOS EVENTOS","ULTIMI EVENTI","ÚLTIMOS EVENTOS"),

        // Page Télémétrie
        ["ACTIONS RAPIDES"]  = L("QUICK ACTIONS","SCHNELLAKTIONEN","ACCIONES RÁPIDAS","AZIONI RAPIDE","AÇÕES RÁPIDAS"),
        ["STATISTIQUES"]     = L("STATISTICS","STATISTIKEN","ESTADÍSTICAS","STATISTICHE","ESTATÍSTICAS"),
        ["Tours ignorés"]    = L("Ignored laps","Ignorierte Runden","Vueltas ignoradas","Giri ignorati","Voltas ignoradas"),
        ["ÉTAT DU TOUR"]     = L("LAP STATUS","RUNDENSTATUS","ESTADO DE LA VUELTA","STATO DEL GIRO","ESTADO DA VOLTA"),
        ["COMPARER UN TOUR PARTAGÉ"] = L("COMPARE A SHARED LAP","GETEILTE RUNDE VERGLEICHEN","COMPARAR UNA VUELTA COMPARTIDA","CONFRONTA UN GIRO CONDIVISO","COMPARAR UMA VOLTA PARTILHADA"),
        ["ACCÉLÉRATEUR / FREIN"] = L("THROTTLE / BRAKE","GAS / BREMSE","ACELERADOR / FRENO","ACCELERATORE / FRENO","ACELERADOR / TRAVÃO"),
        ["RÉGIME MOTEUR"]    = L("ENGINE RPM","MOTORDREHZAHL","RPM DEL MOTOR","REGIME MOTORE","RPM DO MOTOR"),
        ["G LATÉRAL / LONGITUDINAL"] = L("LATERAL / LONGITUDINAL G","QUER- / LÄNGS-G","G LATERAL / LONGITUDINAL","G LATERALE / LONGITUDINALE","G LATERAL / LONGITUDINAL"),
        ["TEMPÉRATURES PNEUS"] = L("TYRE TEMPERATURES","REIFENTEMPERATUREN","TEMPERATURAS DE NEUMÁTICOS","TEMPERATURE PNEUMATICI","TEMPERATURAS DOS PNEUS"),
        ["TEMPÉRATURES FREINS"]=L("BRAKE TEMPERATURES","BREMSENTEMPERATUREN","TEMPERATURAS DE FRENOS","TEMPERATURE FRENI","TEMPERATURAS DOS TRAVÕES"),
        ["  Réglages overlays  →"] = L("  Overlay settings  →","  Overlay-Einstellungen  →","  Ajustes de overlays  →","  Impostazioni overlay  →","  Definições de overlays  →"),
        ["ACTIVITÉ RÉCENTE"] = L("RECENT ACTIVITY","LETZTE AKTIVITÄT","ACTIVIDAD RECIENTE","ATTIVITÀ RECENTE","ATIVIDADE RECENTE"),
        ["Bridge verrouillé"]=L("Bridge locked","Bridge gesperrt","Bridge bloqueado","Bridge bloccato","Bridge bloqueado"),
        ["CAPTURE EN ATTENTE"]=L("CAPTURE WAITING","AUFZEICHNUNG WARTET","CAPTURA EN ESPERA","ACQUISIZIONE IN ATTESA","CAPTURA EM ESPERA"),
        ["Choisis un tour local complet puis un tour partagé compatible."] = L("Choose a complete local lap, then a compatible shared lap.","Wähle eine vollständige lokale Runde und danach eine kompatible geteilte Runde.","Elige una vuelta local completa y después una vuelta compartida compatible.","Scegli un giro locale completo e poi un giro condiviso compatibile.","Escolhe uma volta local completa e depois uma volta partilhada compatível."),
        ["Clique un événement pour ouvrir sa fiche SimRace Hub • auto 20 s"] = L("Click an event to open its SimRace Hub page • auto 20 s","Klicke auf ein Event, um seine SimRace-Hub-Seite zu öffnen • auto 20 s","Haz clic en un evento para abrir su ficha SimRace Hub • auto 20 s","Fai clic su un evento per aprire la sua pagina SimRace Hub • auto 20 s","Clica num evento para abrir a página SimRace Hub • auto 20 s"),

        // Dashboard
        ["EN ATTENTE"]      = L("WAITING","WARTEN","EN ESPERA","IN ATTESA","EM ESPERA"),
        ["Initialisation de la synchronisation..."] = L("Initializing synchronization...","Synchronisierung wird initialisiert...","Inicializando sincronización...","Inizializzazione sincronizzazione...","A inicializar sincronização..."),
        ["Installer / vérifier"] = L("Install / check","Installieren / prüfen","Instalar / comprobar","Installa / verifica","Instalar / verificar"),
        ["LMU / rFactor2 en attente"] = L("LMU / rFactor2 waiting","LMU / rFactor2 wartet","LMU / rFactor2 en espera","LMU / rFactor2 in attesa","LMU / rFactor2 em espera"),
        ["LMU / rFactor2 shared memory • REST local • live timing • télémétrie • race control sécurisé"] = L("LMU / rFactor2 shared memory • local REST • live timing • telemetry • secure race control","LMU / rFactor2 Shared Memory • lokales REST • Live-Timing • Telemetrie • sicheres Race Control","LMU / rFactor2 shared memory • REST local • live timing • telemetría • race control seguro","LMU / rFactor2 shared memory • REST locale • live timing • telemetria • race control sicuro","LMU / rFactor2 shared memory • REST local • live timing • telemetria • race control seguro"),
        ["Mises à jour : automatiques"] = L("Updates: automatic","Updates: automatisch","Actualizaciones: automáticas","Aggiornamenti: automatici","Atualizações: automáticas"),
        ["Mises à jour : erreur"] = L("Updates: error","Updates: Fehler","Actualizaciones: error","Aggiornamenti: errore","Atualizações: erro"),
        ["Mises à jour : serveur indisponible"] = L("Updates: server unavailable","Updates: Server nicht verfügbar","Actualizaciones: servidor no disponible","Aggiornamenti: server non disponibile","Atualizações: servidor indisponível"),
        ["Mises à jour : vérification…"] = L("Updates: checking…","Updates: Prüfung…","Actualizaciones: comprobando…","Aggiornamenti: verifica…","Atualizações: a verificar…"),
        ["Nationalité"]      = L("Nationality","Nationalität","Nacionalidad","Nazionalità","Nacionalidade"),
        ["OUVRIR LA COMPARAISON AVANCÉE"] = L("OPEN ADVANCED COMPARISON","ERWEITERTEN VERGLEICH ÖFFNEN","ABRIR COMPARACIÓN AVANZADA","APRI CONFRONTO AVANZATO","ABRIR COMPARAÇÃO AVANÇADA"),
        ["PUBLIER LE TOUR SÉLECTIONNÉ"] = L("PUBLISH SELECTED LAP","AUSGEWÄHLTE RUNDE VERÖFFENTLICHEN","PUBLICAR VUELTA SELECCIONADA","PUBBLICA GIRO SELEZIONATO","PUBLICAR VOLTA SELECIONADA"),
        ["Partage automatique des tours valides"] = L("Automatically share valid laps","Gültige Runden automatisch teilen","Compartir automáticamente vueltas válidas","Condivisione automatica dei giri validi","Partilhar automaticamente voltas válidas"),
        ["Prêt"]             = L("Ready","Bereit","Listo","Pronto","Pronto"),
        ["RaceOS : connexion site requise"] = L("RaceOS: site sign-in required","RaceOS: Website-Anmeldung erforderlich","RaceOS: inicio de sesión requerido","RaceOS: accesso al sito richiesto","RaceOS: início de sessão no site necessário"),
        ["RaceOS en attente"] = L("RaceOS waiting","RaceOS wartet","RaceOS en espera","RaceOS in attesa","RaceOS em espera"),
        ["Recherche des tours partagés..."] = L("Searching shared laps...","Geteilte Runden werden gesucht...","Buscando vueltas compartidas...","Ricerca giri condivisi...","A procurar voltas partilhadas..."),
        ["Réglages overlays"]= L("Overlay settings","Overlay-Einstellungen","Ajustes de overlays","Impostazioni overlay","Definições de overlays"),
        ["Réseau verrouillé"]= L("Network locked","Netzwerk gesperrt","Red bloqueada","Rete bloccata","Rede bloqueada"),
        ["Réseau verrouillé : aucun envoi ni réception site"] = L("Network locked: no site send or receive","Netzwerk gesperrt: kein Senden oder Empfangen zur Website","Red bloqueada: sin envío ni recepción del sitio","Rete bloccata: nessun invio o ricezione dal sito","Rede bloqueada: sem envio nem receção do site"),
        ["Réseau verrouillé tant que non connecté"] = L("Network locked until signed in","Netzwerk bis zur Anmeldung gesperrt","Red bloqueada hasta iniciar sesión","Rete bloccata fino all’accesso","Rede bloqueada até iniciar sessão"),
        ["Sauvegarde et installation en préparation…"] = L("Preparing backup and installation…","Backup und Installation werden vorbereitet…","Preparando copia de seguridad e instalación…","Preparazione backup e installazione…","A preparar cópia de segurança e instalação…"),
        ["Shared memory installée"] = L("Shared memory installed","Shared Memory installiert","Shared memory instalada","Shared memory installata","Shared memory instalada"),
        ["Synchronisation des événements..."] = L("Synchronizing events...","Events werden synchronisiert...","Sincronizando eventos...","Sincronizzazione eventi...","A sincronizar eventos..."),
        ["Sélectionne d'abord un de tes tours terminés."] = L("First select one of your completed laps.","Wähle zuerst eine deiner abgeschlossenen Runden.","Selecciona primero una de tus vueltas terminadas.","Seleziona prima uno dei tuoi giri completati.","Seleciona primeiro uma das tuas voltas concluídas."),
        ["Sélectionne un tour partagé à comparer."] = L("Select a shared lap to compare.","Wähle eine geteilte Runde zum Vergleichen.","Selecciona una vuelta compartida para comparar.","Seleziona un giro condiviso da confrontare.","Seleciona uma volta partilhada para comparar."),
        ["TOUR COMPARATIF PARTAGÉ"] = L("SHARED COMPARISON LAP","GETEILTE VERGLEICHSRUNDE","VUELTA COMPARATIVA COMPARTIDA","GIRO DI CONFRONTO CONDIVISO","VOLTA DE COMPARAÇÃO PARTILHADA"),
        ["TOUR LOCAL"]       = L("LOCAL LAP","LOKALE RUNDE","VUELTA LOCAL","GIRO LOCALE","VOLTA LOCAL"),
        ["TÉLÉMÉTRIE"]       = L("TELEMETRY","TELEMETRIE","TELEMETRÍA","TELEMETRIA","TELEMETRIA"),
        ["Téléchargement sécurisé : 0%"] = L("Secure download: 0%","Sicherer Download: 0%","Descarga segura: 0%","Download sicuro: 0%","Transferência segura: 0%"),
        ["Validation finale calculée côté serveur."] = L("Final validation is calculated server-side.","Die endgültige Validierung wird serverseitig berechnet.","La validación final se calcula en el servidor.","La validazione finale viene calcolata lato server.","A validação final é calculada no servidor."),
        ["Verrouillé"]       = L("Locked","Gesperrt","Bloqueado","Bloccato","Bloqueado"),
        ["Vérifier"]         = L("Check","Prüfen","Comprobar","Verifica","Verificar"),
        ["ÉTAT DE PROTECTION"]= L("PROTECTION STATUS","SCHUTZSTATUS","ESTADO DE PROTECCIÓN","STATO PROTEZIONE","ESTADO DE PROTEÇÃO"),
        ["● PROTECTION ACTIVE\\nAPI + session + heartbeat + télémétrie disponibles"] = L("● PROTECTION ACTIVE\\nAPI + session + heartbeat + telemetry available","● SCHUTZ AKTIV\\nAPI + Session + Heartbeat + Telemetrie verfügbar","● PROTECCIÓN ACTIVA\\nAPI + sesión + heartbeat + telemetría disponibles","● PROTEZIONE ATTIVA\\nAPI + sessione + heartbeat + telemetria disponibili","● PROTEÇÃO ATIVA\\nAPI + sessão + heartbeat + telemetria disponíveis"),
    };

    // Remplacements de phrases pour les chaînes composées (appliqués quand la chaîne exacte n'existe pas).
    private static readonly Dictionary<string, List<KeyValuePair<string,string>>> PhraseReplacements = new()
    {
        ["en"] = Pairs(new()
        {
            ["Tableau de bord"] = "Dashboard", ["Course en cours"] = "Current session",
            ["Paramètres"] = "Settings", ["Mise à jour"] = "Update", ["Aide / Support"] = "Help / Support",
            ["Connexion requise"] = "Sign-in required", ["Connecté"] = "Connected", ["Déconnecté"] = "Disconnected",
            ["En attente"] = "Waiting", ["Jeu non détecté"] = "Game not detected", ["Pilote"] = "Driver",
            ["Voiture"] = "Car", ["Équipe"] = "Team", ["Classe"] = "Class", ["Circuit"] = "Track", ["Session"] = "Session",
            ["Serveur"] = "Server", ["Tour"] = "Lap", ["Temps restant"] = "Time remaining", ["Dernier"] = "Last",
            ["Meilleur"] = "Best", ["Gap devant"] = "Gap ahead", ["Piste"] = "Track", ["Pluie"] = "Rain", ["Humidité piste"] = "Track wetness", ["Vent"] = "Wind",
            ["Rôle"] = "Role", ["Réception"] = "Receive", ["Envoi"] = "Send", ["Autorisé"] = "Allowed", ["Non autorisé"] = "Not allowed",
            ["Compte"] = "Account", ["déconnecté"] = "signed out", ["Dernière synchro"] = "Last sync", ["Vérification"] = "Check",
            ["Version installée"] = "Installed version", ["Statut"] = "Status", ["Courses"] = "Races", ["Victoires"] = "Wins", ["Podiums"] = "Podiums", ["Résultat"] = "Result", ["Résultats"] = "Results", ["Télémétrie"] = "Telemetry", ["Désactivé"] = "Disabled", ["Actif"] = "Active", ["Actifs"] = "Active", ["prêt"] = "ready", ["Aucun"] = "None", ["Aucune"] = "No", ["OUI"] = "YES", ["NON"] = "NO", ["EN COURS"] = "IN PROGRESS", ["INVALIDÉ"] = "INVALID", ["VALIDE"] = "VALID",
            ["jamais"] = "never", ["Fin détectée"] = "Finish detected", ["Départ autorisé"] = "Start allowed", ["Chargement"] = "Loading", ["Partager"] = "Share", ["Langue"] = "Language", ["interface"] = "interface"
        }),
        ["de"] = Pairs(new()
        {
            ["Tableau de bord"] = "Übersicht", ["Course en cours"] = "Aktuelle Session", ["Paramètres"] = "Einstellungen", ["Mise à jour"] = "Aktualisierung", ["Aide / Support"] = "Hilfe / Support",
            ["Connexion requise"] = "Anmeldung erforderlich", ["Connecté"] = "Verbunden", ["Déconnecté"] = "Getrennt", ["En attente"] = "Warten", ["Jeu non détecté"] = "Spiel nicht erkannt",
            ["Pilote"] = "Fahrer", ["Voiture"] = "Fahrzeug", ["Équipe"] = "Team", ["Classe"] = "Klasse", ["Circuit"] = "Strecke", ["Session"] = "Session", ["Serveur"] = "Server", ["Tour"] = "Runde", ["Temps restant"] = "Restzeit", ["Dernier"] = "Letzte", ["Meilleur"] = "Beste", ["Gap devant"] = "Abstand voraus", ["Piste"] = "Strecke", ["Pluie"] = "Regen", ["Humidité piste"] = "Streckennässe", ["Vent"] = "Wind",
            ["Rôle"] = "Rolle", ["Réception"] = "Empfang", ["Envoi"] = "Senden", ["Autorisé"] = "Erlaubt", ["Non autorisé"] = "Nicht erlaubt", ["Compte"] = "Konto", ["déconnecté"] = "abgemeldet", ["Dernière synchro"] = "Letzte Synchronisierung", ["Vérification"] = "Prüfung", ["Version installée"] = "Installierte Version", ["Statut"] = "Status", ["Courses"] = "Rennen", ["Victoires"] = "Siege", ["Podiums"] = "Podien", ["Résultat"] = "Ergebnis", ["Résultats"] = "Ergebnisse", ["Télémétrie"] = "Telemetrie", ["Désactivé"] = "Deaktiviert", ["Actif"] = "Aktiv", ["Actifs"] = "Aktiv", ["prêt"] = "bereit", ["Aucun"] = "Keine", ["Aucune"] = "Keine", ["OUI"] = "JA", ["NON"] = "NEIN", ["EN COURS"] = "LÄUFT", ["INVALIDÉ"] = "UNGÜLTIG", ["VALIDE"] = "GÜLTIG", ["jamais"] = "nie", ["Fin détectée"] = "Ziel erkannt", ["Départ autorisé"] = "Start erlaubt", ["Chargement"] = "Laden", ["Partager"] = "Teilen", ["Langue"] = "Sprache", ["interface"] = "Oberfläche", ["Erreur"] = "Fehler", ["Protection active"] = "Schutz aktiv", ["Dernier"] = "Letzte", ["Âge"] = "Alter",
        }),
        ["es"] = Pairs(new()
        {
            ["Tableau de bord"] = "Panel", ["Course en cours"] = "Sesión actual", ["Paramètres"] = "Ajustes", ["Mise à jour"] = "Actualización", ["Aide / Support"] = "Ayuda / Soporte",
            ["Connexion requise"] = "Inicio de sesión requerido", ["Connecté"] = "Conectado", ["Déconnecté"] = "Desconectado", ["En attente"] = "En espera", ["Jeu non détecté"] = "Juego no detectado",
            ["Pilote"] = "Piloto", ["Voiture"] = "Coche", ["Équipe"] = "Equipo", ["Classe"] = "Clase", ["Circuit"] = "Pista", ["Serveur"] = "Servidor", ["Tour"] = "Vuelta", ["Temps restant"] = "Tiempo restante", ["Dernier"] = "Última", ["Meilleur"] = "Mejor", ["Piste"] = "Pista", ["Pluie"] = "Lluvia", ["Vent"] = "Viento",
            ["Rôle"] = "Rol", ["Réception"] = "Recepción", ["Envoi"] = "Envío", ["Autorisé"] = "Autorizado", ["Non autorisé"] = "No autorizado", ["Compte"] = "Cuenta", ["Courses"] = "Carreras", ["Victoires"] = "Victorias", ["Podiums"] = "Podios", ["Résultats"] = "Resultados", ["Télémétrie"] = "Telemetría", ["Désactivé"] = "Desactivado", ["Actif"] = "Activo", ["OUI"] = "SÍ", ["NON"] = "NO", ["EN COURS"] = "EN CURSO", ["VALIDE"] = "VÁLIDA"
        }),
        ["it"] = Pairs(new()
        {
            ["Tableau de bord"] = "Dashboard", ["Course en cours"] = "Sessione corrente", ["Paramètres"] = "Impostazioni", ["Mise à jour"] = "Aggiornamento", ["Aide / Support"] = "Aiuto / Supporto",
            ["Connexion requise"] = "Accesso richiesto", ["Connecté"] = "Connesso", ["Déconnecté"] = "Disconnesso", ["En attente"] = "In attesa", ["Jeu non détecté"] = "Gioco non rilevato",
            ["Pilote"] = "Pilota", ["Voiture"] = "Auto", ["Équipe"] = "Team", ["Classe"] = "Classe", ["Circuit"] = "Pista", ["Serveur"] = "Server", ["Tour"] = "Giro", ["Temps restant"] = "Tempo rimanente", ["Dernier"] = "Ultimo", ["Meilleur"] = "Migliore", ["Piste"] = "Pista", ["Pluie"] = "Pioggia", ["Vent"] = "Vento",
            ["Rôle"] = "Ruolo", ["Réception"] = "Ricezione", ["Envoi"] = "Invio", ["Autorisé"] = "Autorizzato", ["Non autorisé"] = "Non autorizzato", ["Compte"] = "Account", ["Courses"] = "Gare", ["Victoires"] = "Vittorie", ["Podiums"] = "Podi", ["Résultats"] = "Risultati", ["Télémétrie"] = "Telemetria", ["Désactivé"] = "Disattivato", ["Actif"] = "Attivo", ["OUI"] = "SÌ", ["NON"] = "NO", ["EN COURS"] = "IN CORSO", ["VALIDE"] = "VALIDO"
        }),
        ["pt"] = Pairs(new()
        {
            ["Tableau de bord"] = "Painel", ["Course en cours"] = "Sessão atual", ["Paramètres"] = "Definições", ["Mise à jour"] = "Atualização", ["Aide / Support"] = "Ajuda / Suporte",
            ["Connexion requise"] = "Início de sessão necessário", ["Connecté"] = "Ligado", ["Déconnecté"] = "Desligado", ["En attente"] = "Em espera", ["Jeu non détecté"] = "Jogo não detetado",
            ["Pilote"] = "Piloto", ["Voiture"] = "Carro", ["Équipe"] = "Equipa", ["Classe"] = "Classe", ["Circuit"] = "Pista", ["Serveur"] = "Servidor", ["Tour"] = "Volta", ["Temps restant"] = "Tempo restante", ["Dernier"] = "Última", ["Meilleur"] = "Melhor", ["Piste"] = "Pista", ["Pluie"] = "Chuva", ["Vent"] = "Vento",
            ["Rôle"] = "Função", ["Réception"] = "Receção", ["Envoi"] = "Envio", ["Autorisé"] = "Autorizado", ["Non autorisé"] = "Não autorizado", ["Compte"] = "Conta", ["Courses"] = "Corridas", ["Victoires"] = "Vitórias", ["Podiums"] = "Pódios", ["Résultats"] = "Resultados", ["Télémétrie"] = "Telemetria", ["Désactivé"] = "Desativado", ["Actif"] = "Ativo", ["OUI"] = "SIM", ["NON"] = "NÃO", ["EN COURS"] = "EM CURSO", ["VALIDE"] = "VÁLIDA"
        })
    };
}
