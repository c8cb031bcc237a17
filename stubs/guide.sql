-- The sample guide that the host installs (stubs/Host): a few channels with programs around now.
-- Times are UTC, relative to the current minute.
CREATE TABLE services (identifier INTEGER PRIMARY KEY, id TEXT, callsign TEXT, virtualchannelnumber TEXT);
CREATE TABLE lineups (identifier INTEGER PRIMARY KEY, displayorder INTEGER);
CREATE TABLE servicelineups (lineup INTEGER, service INTEGER, displayednumber TEXT, programinfo TEXT, isavailable INTEGER);
CREATE TABLE programs (identifier INTEGER PRIMARY KEY, title TEXT, description TEXT, episodetitle TEXT, episodenumber INTEGER);
CREATE TABLE genres (identifier INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE programgenres (identifier INTEGER, genre INTEGER);
CREATE TABLE scheduleentries (program INTEGER, service INTEGER, starttime DATETIME, endtime DATETIME);

INSERT INTO services VALUES (1, '1', 'ONE', '2'), (2, '2', '', '4'), (3, '3', 'NEWS', '7'), (4, '4', 'NEWSHD', '8'), (5, '5', 'QUIET', '9');
INSERT INTO lineups VALUES (1, 1), (2, 2), (3, 3), (4, 4);
-- Slot 3 carries two services; only NEWSHD has program info. QUIET has no guide entries.
INSERT INTO servicelineups VALUES (1, 1, '2', 'True', 1), (2, 2, '4', 'True', 1), (3, 3, '7', 'False', 1), (3, 4, '8', 'True', 1), (4, 5, '9', 'True', 1);
INSERT INTO genres VALUES (1, 'News'), (2, 'Sports'), (3, 'Movie'), (4, 'Quiz'), (5, 'Talk');
INSERT INTO programs VALUES
    (1, 'Morning News', 'Headlines of the day', '', 0),
    (2, 'Say "Hi"', 'A talk show with "guests"', 'Pilot', 1),
    (3, 'Quiz Hour', 'Questions and answers', 'Round one', 3),
    (4, 'Football Live', 'The match', '', 0),
    (5, 'Late Movie', '', '', 0),
    (6, 'Weather', 'Forecast', '', 0);
INSERT INTO programgenres VALUES (1, 1), (2, 5), (3, 2), (3, 4), (4, 2), (5, 3);

-- (program, service, start and end in minutes from now)
INSERT INTO scheduleentries
    SELECT column1, column2, datetime(strftime('%Y-%m-%d %H:%M:00', 'now'), column3 || ' minutes'), datetime(strftime('%Y-%m-%d %H:%M:00', 'now'), column4 || ' minutes')
    FROM (VALUES
        (1, 1, -30, 30), (3, 1, 30, 90), (2, 1, 90, 150), (3, 1, 150, 210), (6, 1, 210, 240), (3, 1, 240, 300),
        (4, 2, -60, 60), (5, 2, 60, 180), (6, 2, 180, 210),
        (2, 4, -15, 45), (1, 4, 45, 105));
