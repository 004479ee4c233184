-- 测试用数据库与用户：经 127.0.0.1 和 unix 套接字（网络命名空间中的节点）都可登录
CREATE DATABASE IF NOT EXISTS basic;
CREATE USER IF NOT EXISTS 'basic'@'127.0.0.1' IDENTIFIED BY 'basic';
CREATE USER IF NOT EXISTS 'basic'@'localhost' IDENTIFIED BY 'basic';
GRANT ALL ON *.* TO 'basic'@'127.0.0.1';
GRANT ALL ON *.* TO 'basic'@'localhost';
SET GLOBAL read_only = 0;
