-- The test database, its user, and the tables and procedures the tests call.
CREATE DATABASE IF NOT EXISTS bi;
CREATE USER IF NOT EXISTS 'ellerix'@'localhost' IDENTIFIED BY 'ellerix';
CREATE USER IF NOT EXISTS 'ellerix'@'127.0.0.1' IDENTIFIED BY 'ellerix';
GRANT ALL ON bi.* TO 'ellerix'@'localhost';
GRANT ALL ON bi.* TO 'ellerix'@'127.0.0.1';
USE bi;
CREATE TABLE IF NOT EXISTS ITEMS (ID INT, NAME VARCHAR(50));

DROP PROCEDURE IF EXISTS P_IO;
DELIMITER //
-- Doubles A into B, adds A to C, and returns two result sets.
CREATE PROCEDURE P_IO(IN v_A INT, OUT v_B INT, INOUT v_C INT)
BEGIN
    SET v_B = v_A * 2;
    SET v_C = v_C + v_A;
    SELECT v_A AS A, 'first' AS TAG;
    SELECT 'second' AS TAG;
END//
DELIMITER ;

DROP PROCEDURE IF EXISTS P_FAIL;
CREATE PROCEDURE P_FAIL() SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'raised by the procedure';
