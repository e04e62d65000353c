# Stand-in for the SMB server's TCP port 445 on this machine: accepts each connection and closes it,
# which is all that CredentialService.EnsureSmbReachable asks of it. Port 445 needs root.
import socket

server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(("127.0.0.1", 445))
server.listen(16)
while True:
    connection, _ = server.accept()
    connection.close()
