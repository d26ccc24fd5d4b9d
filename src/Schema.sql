-- The module's schema for MariaDB: the saved view state and the procedures that PortalDataGateway
-- calls by name, with their arguments in the order it passes them.

CREATE TABLE IF NOT EXISTS ZalnonorOutputCache (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    portalId INT NOT NULL,
    cacheKey VARCHAR(100) NOT NULL,
    sessionId VARCHAR(100) NOT NULL,
    cachedTime DATETIME(3) NOT NULL,
    content LONGTEXT NOT NULL,
    INDEX IX_ZalnonorOutputCache_CacheKey (portalId, cacheKey),
    INDEX IX_ZalnonorOutputCache_Session (portalId, sessionId, cachedTime)
);

DELIMITER //

-- Stores one entry; with sessionHistoryCount above 0, keeps only that many newest entries of the
-- same portal and session.
CREATE OR REPLACE PROCEDURE ZalnonorOutputCache_SetOutput(IN p_id BIGINT, IN p_portalId INT, IN p_cacheKey VARCHAR(100), IN p_sessionId VARCHAR(100), IN p_cachedTime DATETIME(3), IN p_content LONGTEXT, IN p_sessionHistoryCount INT)
BEGIN
    INSERT INTO ZalnonorOutputCache (id, portalId, cacheKey, sessionId, cachedTime, content)
    VALUES (NULLIF(p_id, 0), p_portalId, p_cacheKey, p_sessionId, p_cachedTime, p_content);
    IF p_sessionHistoryCount > 0 THEN
        DELETE FROM ZalnonorOutputCache
        WHERE portalId = p_portalId AND sessionId = p_sessionId
          AND id NOT IN (SELECT id FROM (SELECT id FROM ZalnonorOutputCache
                                         WHERE portalId = p_portalId AND sessionId = p_sessionId
                                         ORDER BY cachedTime DESC, id DESC
                                         LIMIT p_sessionHistoryCount) AS newest);
    END IF;
END //

-- The content of one portal's entry by key, or no row.
CREATE OR REPLACE PROCEDURE ZalnonorOutputCache_GetOutput(IN p_portalId INT, IN p_cacheKey VARCHAR(100))
BEGIN
    SELECT content FROM ZalnonorOutputCache
    WHERE portalId = p_portalId AND cacheKey = p_cacheKey
    ORDER BY id DESC
    LIMIT 1;
END //

-- Removes the portal's entries saved before the cutoff.
CREATE OR REPLACE PROCEDURE ZalnonorOutputCache_Purge(IN p_portalId INT, IN p_expiredTime DATETIME(3))
BEGIN
    DELETE FROM ZalnonorOutputCache WHERE portalId = p_portalId AND cachedTime < p_expiredTime;
END //

DELIMITER ;
